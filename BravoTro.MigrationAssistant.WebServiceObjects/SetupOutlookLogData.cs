using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Represents the action data required for setting up the logging controls
    /// within the Outlook application
    /// </summary>
    [DataContract(Namespace = "")]
    public class SetupOutlookLogData : ActionData
    {
        /// <summary>
        /// AutoResetTimeInMinutes defaults to 120 minutes, so logging set up without an explicit
        /// value is scheduled to reset after two hours.
        /// </summary>
        public SetupOutlookLogData(bool enable, bool useEtw, bool setFastClose, int autoResetTimeInMinutes = 120)
        {
            Enable = enable;
            UseEtwIfAvailable = useEtw;
            SetFastClose = setFastClose;
            AutoResetTimeInMinutes = autoResetTimeInMinutes;
        }

        [DataMember]
        public Boolean Enable;

        [DataMember]
        public Boolean SetFastClose;

        [DataMember]
        public Boolean UseEtwIfAvailable;

        [DataMember]
        public Int32 AutoResetTimeInMinutes;
    }
}
