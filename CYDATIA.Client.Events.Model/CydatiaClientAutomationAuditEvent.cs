/*
 * Information-level audit event carrying details of a window or control and whether invoking it
 * succeeded; unlike some siblings, it leaves EventTime and CorrelationId unset.
 */
using System;
using GALLANIX.RALDEZO.EventManagement;

namespace CYDATIA.Client.Events.Model
{
    public class CydatiaClientAutomationAuditEvent : ClientAuditEvent
    {
        public CydatiaClientAutomationAuditEvent(Guid? entityId) : base("CydatiaClientAutomationAuditEvent", EventSeverity.Information)
        {
            EntityId = entityId;
        }

        public string ProcessName { get; set; }
        public string WindowName { get; set; }
        public bool IsCredentialDialog { get; set; }
        public string ClassName { get; set; }
        public string Text { get; set; }
        public bool SuccessfullyInvoked { get; set; }
    }
}
