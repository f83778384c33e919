/*
 * Identifies one store to migrate, with its scopes and optional date and size limits.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Defines an email store
    /// </summary>
    [DataContract(Namespace = "")]
    public class MigrationStore
    {
        /// <summary>
        /// Scopes starts empty so items can be added at once. A received store skips this
        /// constructor and may have null Scopes.
        /// </summary>
        public MigrationStore()
        {
            Scopes = new MailboxScopeCollection();
        }

        [DataMember]
        public string StoreID;

        [DataMember]
        public MailboxScopeCollection Scopes;

        /// <summary>
        /// Null means no limit value was sent.
        /// </summary>
        [DataMember]
        public DateTime? HistoricMailDateThreshold;

        [DataMember]
        public DateTime? HistoricAppointmentDateThreshold;

        [DataMember]
        public int? MigratedMailSizeCutoff_KB;
    }
}
