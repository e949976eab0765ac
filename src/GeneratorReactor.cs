namespace Autodesk.IWExportToRevit
{
    using System.IO;
    using IWBridge;
    using IWBridge.ShapeImport;

    public class RevitUpdateLogInfo
    {
        public RevitUpdateLogInfo()
        {
            RevitUpdateLogItems = new System.Collections.Generic.List<GeneratorLogInfo>();
        }

        public System.Collections.Generic.List<GeneratorLogInfo> RevitUpdateLogItems { get; set; }
    }

    public class GeneratorLogInfo
    {
        public GeneratorLogInfo(string typeName, string partGuid, string severity, string message)
        {
            TypeName = typeName;
            PartGuid = partGuid;
            Message = message;
            Severity = severity;
        }

        public string TypeName { get; set; }

        public string PartGuid { get; set; }

        public string Severity { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Collects generator messages for the current type and part, and writes them to a JSON log
    /// file on SaveLogFile.
    /// </summary>
    public class GeneratorReactor
    {
        private bool m_hasFailures = false;
        private readonly string m_logPathFile;
        private string m_typeName;
        private string m_partGuid;
        private bool m_inTransaction = false;
        private readonly RevitUpdateLogInfo m_logs = new RevitUpdateLogInfo();
        private readonly RevitUpdateLogInfo m_logsTransaction = new RevitUpdateLogInfo();

        /// <summary>
        /// Constructs the log event handler.
        /// </summary>
        /// <param name="logPathFile">A path to a log file that will be written out.</param>
        public GeneratorReactor(string logPathFile)
        {
            m_logs.RevitUpdateLogItems.Clear();
            m_logPathFile = logPathFile;
            // Remove IWC log file to restart
            try
            {
                if (File.Exists(m_logPathFile))
                {
                    // Deleting up front makes each run start a fresh log. Because SaveLogFile
                    // writes nothing when empty, a clean run leaves no file.
                    File.Delete(m_logPathFile);
                }
            }
            catch
            {
                // ignore
            }
        }

        public void SaveLogFile()
        {
            if (!string.IsNullOrEmpty(m_logPathFile) && m_logs.RevitUpdateLogItems.Count != 0)
            {
                ImportImxCommand.SaveToFileStream(m_logPathFile, m_logs);
            }

            // Cleared even when nothing was written, so a later save only holds messages added
            // since this one.
            m_logs.RevitUpdateLogItems.Clear();
        }

        /// <summary>
        /// If we are in a transaction, then we don't care about failures inside.
        /// </summary>
        public void StartErrorTransaction()
        {
            // Messages logged between start and commit are buffered. A second start without a
            // commit discards what was buffered so far.
            m_logsTransaction.RevitUpdateLogItems.Clear();
            m_inTransaction = true;
        }

        public void CommitErrorTransaction()
        {
            // Buffered messages are only moved into the saved log on commit; after a commit both
            // the buffer and the transaction flag are reset.
            if (m_inTransaction && m_logsTransaction.RevitUpdateLogItems.Count != 0)
            {
                foreach (GeneratorLogInfo gInfo in m_logsTransaction.RevitUpdateLogItems)
                {
                    m_logs.RevitUpdateLogItems.Add(gInfo);
                }
            }

            m_logsTransaction.RevitUpdateLogItems.Clear();
            m_inTransaction = false;
        }

        public void SetHasFailures(bool value)
        {
            m_hasFailures = value;
        }

        public bool HasFailures()
        {
            return m_hasFailures;
        }

        public void ResetFailures()
        {
            m_hasFailures = false;
        }

        /// <summary>
        /// The function passively listens to log messages coming from IW
        /// and collects them for the log file.
        /// </summary>
        /// <param name="message">The logging message from IW Framework</param>
        public void MessageGenerated(MessageMessage message)
        {
            // The type and part reflect the last StartLogTypePart call; after EndLogTypePart they
            // are empty strings, and before any call they are null.
            if (m_inTransaction)
            {
                m_logsTransaction.RevitUpdateLogItems.Add(
                    new GeneratorLogInfo(
                        m_typeName,
                        m_partGuid,
                        message.Severity.ToString(),
                        message.Body));
            }
            else
            {
                m_logs.RevitUpdateLogItems.Add(
                new GeneratorLogInfo(
                    m_typeName,
                    m_partGuid,
                    message.Severity.ToString(),
                    message.Body));
            }
        }

        /// <summary>
        /// Called just before we invoke the generator pipeline - used to track the
        /// Revit type name and IW part guid in the logic - then we can use these strings
        /// in MessageGenerated.
        /// </summary>
        /// <param name="typeName">The Revit family type name.</param>
        /// <param name="partGuid">The IW part guid.</param>
        public void StartLogTypePart(string typeName, string partGuid)
        {
            m_typeName = typeName;
            m_partGuid = partGuid;
        }

        /// <summary>
        /// Called just after the generator pipeline returns, to no longer log type and
        /// part guid.
        /// </summary>
        public void EndLogTypePart()
        {
            m_typeName = string.Empty;
            m_partGuid = string.Empty;
        }
    }
}
