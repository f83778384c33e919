using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Represents the action data required for suspending instances, determined
    /// by time only, of the migration assistant process
    /// </summary>
    [DataContract(Namespace = "")]
    public class SuspendMigrationData : ActionData
    {
        /// <summary>
        /// The suspension lasts until this time; as with other DateTime members, the time zone kind
        /// rides on serialization.
        /// </summary>
        public SuspendMigrationData(DateTime DelayTill)
        {
            this.DelayTill = DelayTill;
        }

        [DataMember]
        public DateTime DelayTill;
    }
}
