/*
 * Sends a new polling interval to the client as an ActionData subtype.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    public class PollingIntervalData : ActionData
    {
        /// <summary>
        /// The Int32 argument widens into the Double field, so 30 is stored as 30.0.
        /// </summary>
        public PollingIntervalData(Int32 PollingInterval)
        {
            this.PollingInterval = PollingInterval;
        }

        [DataMember]
        public Double PollingInterval;
    }
}
