using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Represents the action data required for restarting the logging controls
    /// within the Outlook application
    /// </summary>
    [DataContract(Namespace = "")]
    public class RestartOutlookData : ActionData
    {
        /// <summary>
        /// When true, the client is asked to remove existing logs before the restart.
        /// </summary>
        public RestartOutlookData(bool deleteExistingLogs)
        {
            DeleteExistingLogs = deleteExistingLogs;
        }

        [DataMember]
        public Boolean DeleteExistingLogs;
    }
}
