using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Polling interval data to be sent from the service to the client
    /// </summary>
    [DataContract(Namespace = "")]
    public class DelayPollingData : ActionData
    {
        /// <summary>
        /// Polling is paused until this moment rather than for a duration, so clock differences
        /// between machines shift the effective delay.
        /// </summary>
        public DelayPollingData(DateTime DelayTill)
        {
            this.DelayTill = DelayTill;
        }

        [DataMember]
        public DateTime DelayTill;
    }
}
