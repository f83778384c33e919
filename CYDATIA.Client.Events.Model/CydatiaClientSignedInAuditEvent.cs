/*
 * Information-level audit event marking a client sign-in, carrying only the base fields and the
 * given entity id.
 */
using System;
using GALLANIX.RALDEZO.EventManagement;

namespace CYDATIA.Client.Events.Model
{
    public class CydatiaClientSignedInAuditEvent : ClientAuditEvent
    {
        public CydatiaClientSignedInAuditEvent(Guid? entityId) : base("CydatiaClientSignedInAuditEvent", EventSeverity.Information)
        {
            EntityId = entityId;
        }
    }
}
