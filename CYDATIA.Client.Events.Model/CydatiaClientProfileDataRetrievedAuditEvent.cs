/*
 * Audit event reporting profile and data store details read on the client; its constructor takes
 * no entity id, so EntityId stays null, and it stamps EventTime with UTC now.
 */
using System;
using System.Collections.Generic;
using GALLANIX.RALDEZO.EventManagement;

namespace CYDATIA.Client.Events.Model
{
    public class CydatiaClientProfileDataRetrievedAuditEvent : ClientAuditEvent
    {
        public CydatiaClientProfileDataRetrievedAuditEvent() : base("CydatiaClientProfileDataRetrievedAuditEvent", EventSeverity.Information)
        {
            EventTime = DateTime.UtcNow;
        }

        public int? ProfileCount { get; set; }
        public int? DatastoreCount { get; set; }
        public List<string> Datastores { get; set; }
        public List<string> StoreDomains { get; set; }
        public List<string> Profiles { get; set; }

        /// <summary>
        /// Null counts print as empty, e.g. "ProfileCount:  | DatastoreCount: 3".
        /// </summary>
        public override string GenerateSummary()
        {
            return $"ProfileCount: {ProfileCount} | DatastoreCount: {DatastoreCount}";
        }
    }
}
