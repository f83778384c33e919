using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Log Retrieval data to be sent from the service to the client
    /// </summary>
    [DataContract(Namespace = "")]
    public class LogRetrievalData : ActionData
    {
        /// <summary>
        /// The client receives the log level as a plain int, so both sides must agree on what each
        /// number means.
        /// </summary>
        public LogRetrievalData(int logLevel, bool captureDesktopImage)
        {
            LogLevel = logLevel;
            CaptureDesktopImage = captureDesktopImage;
        }

        [DataMember]
        public int LogLevel;

        [DataMember]
        public bool CaptureDesktopImage;
    }
}
