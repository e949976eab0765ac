// Replacement for the exchange-file reader: a log message with its severity.
namespace IWBridge.ShapeImport
{
    public class MessageMessage
    {
        public enum MsgSeverity
        {
            INFORMATION,
            WARNING,
            ERROR,
            msg_warn,
            msg_error,
            Severity_Warning,
            Severity_Error
        }

        public MessageMessage(MsgSeverity severity, string body)
        {
            Body = body;
            switch (severity)
            {
                case MsgSeverity.INFORMATION:
                    Severity = "Information";
                    break;
                case MsgSeverity.WARNING:
                case MsgSeverity.msg_warn:
                case MsgSeverity.Severity_Warning:
                    Severity = "Warning";
                    break;
                default:
                    Severity = "Error";
                    break;
            }
        }

        public string Body { get; }

        // The level the log window counts: "Information", "Warning" or "Error".
        public string Severity { get; }
    }
}
