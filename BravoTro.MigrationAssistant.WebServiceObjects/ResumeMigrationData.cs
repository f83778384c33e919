using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Represents the action data required for resuming an instance, determined
    /// by time only, of the migration assistant suspended migration process
    /// </summary>
    [DataContract(Namespace = "")]
    public class ResumeMigrationData : ActionData
    {
        /// <summary>
        /// The resume time is carried with no DateTimeKind handling here, so sender and receiver
        /// must agree on local or UTC time.
        /// </summary>
        public ResumeMigrationData(DateTime ResumeTime)
        {
            this.ResumeTime = ResumeTime;
        }

        [DataMember]
        public DateTime ResumeTime;
    }
}
