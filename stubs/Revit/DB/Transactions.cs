// Stand-in for the Revit API (Autodesk.Revit.DB): transactions with undo, transaction groups and failure processing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed
    }

    public interface ITransactionFinalizer
    {
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        internal readonly List<FailureMessageAccessor> Failures = new List<FailureMessageAccessor>();

        public Transaction(Document document) : this(document, "")
        {
        }

        public Transaction(Document document, string name)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _name = name;
        }

        internal TransactionStatus Status { get; private set; }
        public TransactionStatus Start() => Start(_name);

        public TransactionStatus Start(string name)
        {
            if (Status != TransactionStatus.Uninitialized || _document.OpenTransaction != null)
            {
                throw new InvalidOperationException("The transaction has already been started, or another transaction is open in the document.");
            }
            _name = name;
            _document.OpenTransaction = this;
            _document.BeginUndo();
            return Status = TransactionStatus.Started;
        }

        // Posted failures go to the preprocessor; errors it leaves roll the transaction back.
        public TransactionStatus Commit()
        {
            CheckStarted();
            FailureProcessingResult result = FailureProcessingResult.Continue;
            if (Failures.Count > 0 && _options.Preprocessor != null)
            {
                result = _options.Preprocessor.PreprocessFailures(new FailuresAccessor(Failures));
            }
            bool rollBack = result == FailureProcessingResult.ProceedWithRollBack || Failures.Any(f => f.GetSeverity() != FailureSeverity.Warning);
            return End(rollBack);
        }

        public TransactionStatus RollBack()
        {
            CheckStarted();
            return End(true);
        }

        private void CheckStarted()
        {
            if (Status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }
        }

        private TransactionStatus End(bool rollBack)
        {
            _document.OpenTransaction = null;
            _document.EndUndo(rollBack);
            return Status = rollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;

        public void SetFailureHandlingOptions(FailureHandlingOptions options)
        {
            _options = options;
        }

        public void Dispose()
        {
            if (Status == TransactionStatus.Started)
            {
                RollBack();
            }
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;

        public TransactionGroup(Document document, string name)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            Name = name;
        }

        internal string Name { get; }
        internal TransactionStatus Status { get; private set; }

        public TransactionStatus Start()
        {
            if (Status != TransactionStatus.Uninitialized || _document.OpenTransaction != null)
            {
                throw new InvalidOperationException("The group has already been started, or a transaction is open in the document.");
            }
            return Status = TransactionStatus.Started;
        }

        // The inner transactions are already committed; assimilating ends the group.
        public TransactionStatus Assimilate()
        {
            if (Status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The group has not been started.");
            }
            return Status = TransactionStatus.Committed;
        }

        public void Dispose()
        {
        }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithCommit,
        ProceedWithRollBack,
        WaitForUserInput
    }

    public enum FailureSeverity
    {
        None,
        Warning,
        Error,
        DocumentCorruption
    }

    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }

        public bool Equals(FailureDefinitionId other) => !(other is null) && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();

        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public static class BuiltInFailures
    {
        public static class AlignmentFailures
        {
            public static FailureDefinitionId AlignmentCheckStationLabels { get; } = new FailureDefinitionId(new Guid("5e1c2a4b-93f0-4d6e-8a2b-3c9d0f7e6a11"));
        }

        // Posted by the stand-in when it cannot do what was asked (for example a geometry operation that fails).
        internal static FailureDefinitionId GeneralFailure { get; } = new FailureDefinitionId(new Guid("0b7f3e52-8c41-4a9d-b6e0-2d5a7c1f9e34"));
    }

    public class FailureMessageAccessor
    {
        private readonly FailureDefinitionId _id;
        private readonly FailureSeverity _severity;
        private readonly string _text;

        internal FailureMessageAccessor(FailureDefinitionId id, FailureSeverity severity, string text)
        {
            _id = id;
            _severity = severity;
            _text = text;
        }

        public FailureDefinitionId GetFailureDefinitionId() => _id;
        public FailureSeverity GetSeverity() => _severity;
        public string GetDescriptionText() => _text;
    }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _failures;

        internal FailuresAccessor(List<FailureMessageAccessor> failures)
        {
            _failures = failures;
        }

        public IList<FailureMessageAccessor> GetFailureMessages() => _failures.ToList();

        // Only warnings can be deleted; errors stay and roll the transaction back.
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() == FailureSeverity.Warning)
            {
                _failures.Remove(failure);
            }
        }
    }

    public partial class Document
    {
        // Posts a failure to the open transaction; it is handled when the transaction commits.
        internal void PostFailure(FailureSeverity severity, string text, FailureDefinitionId id = null)
        {
            OpenTransaction?.Failures.Add(new FailureMessageAccessor(id ?? BuiltInFailures.GeneralFailure, severity, text));
        }
    }
}
