// Stand-in for the Revit API (Autodesk.Revit.DB): transactions with undo, transaction groups and failure handling (nothing here posts failures).
using System;
using System.Collections.Generic;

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

        // No failures are posted, so the preprocessor is never called.
        public TransactionStatus Commit()
        {
            CheckStarted();
            return End(false);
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

        /// <summary>
        /// The name is ignored, unlike Revit, which keeps it for the group.
        /// </summary>
        public TransactionGroup(Document document, string name)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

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

        /// <summary>
        /// Disposing does nothing here, while Revit rolls back a group that is still started when
        /// it is disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class FailureHandlingOptions
    {
        /// <summary>
        /// The preprocessor is ignored and the same options come back unchanged, unlike Revit,
        /// which keeps the preprocessor for the transaction's failure processing.
        /// </summary>
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) => this;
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

    public class FailureDefinitionId
    {
    }

    public static class BuiltInFailures
    {
        public static class AlignmentFailures
        {
            public static FailureDefinitionId AlignmentCheckStationLabels => throw new NotSupportedException();
        }
    }

    public class FailureMessageAccessor
    {
        public FailureDefinitionId GetFailureDefinitionId() => throw new NotSupportedException();
        public FailureSeverity GetSeverity() => throw new NotSupportedException();
        public string GetDescriptionText() => throw new NotSupportedException();
        public bool HasResolutions() => throw new NotSupportedException();
    }

    public class FailuresAccessor
    {
        public IList<FailureMessageAccessor> GetFailureMessages() => throw new NotSupportedException();
        public void DeleteWarning(FailureMessageAccessor failure) => throw new NotSupportedException();
        public void ResolveFailure(FailureMessageAccessor failure) => throw new NotSupportedException();
    }
}
