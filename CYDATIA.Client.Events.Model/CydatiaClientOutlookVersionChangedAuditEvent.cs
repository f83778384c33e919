/*
 * Audit event recording an Outlook version change as previous and new version strings set by the
 * caller; time and correlation id are not stamped here.
 */
using System;
using GALLANIX.RALDEZO.EventManagement;

namespace CYDATIA.Client.Events.Model
{
    public class CydatiaClientOutlookVersionChangedAuditEvent : ClientAuditEvent
    {
        public CydatiaClientOutlookVersionChangedAuditEvent(Guid? entityId) : base("CydatiaClientOutlookVersionChangedAuditEvent", EventSeverity.Information)
        {
            EntityId = entityId;
        }

        public string PreviousVersion { get; set; }

        public string NewVersion { get; set; }
    }
}
