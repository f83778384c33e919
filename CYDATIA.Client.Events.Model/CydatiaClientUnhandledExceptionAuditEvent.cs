/*
 * Audit event for an unhandled client exception, raised at Error severity with the given entity id
 * and base fields.
 */
using System;
using GALLANIX.RALDEZO.EventManagement;

namespace CYDATIA.Client.Events.Model
{
    public class CydatiaClientUnhandledExceptionAuditEvent : ClientAuditEvent
    {
        public CydatiaClientUnhandledExceptionAuditEvent(Guid? entityId) : base("CydatiaClientUnhandledExceptionAuditEvent", EventSeverity.Error)
        {
            EntityId = entityId;
        }
    }
}
