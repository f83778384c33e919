/*
 * Audit event recording an action taken on a profile, with its outcome and the profile, user and
 * email address involved.
 */
using System;
using GALLANIX.RALDEZO.EventManagement;

namespace CYDATIA.Client.Events.Model
{
    public class CydatiaClientProfileActionTakenAuditEvent : ClientAuditEvent
    {
        public CydatiaClientProfileActionTakenAuditEvent(Guid? entityId) : base("CydatiaClientProfileActionTakenAuditEvent", EventSeverity.Information)
        {
            EntityId = entityId;
        }

        public string EmailAddress { get; set; }
        public bool Success { get; set; }
        public string Action { get; set; }
        public int ActionId { get; set; }
        public string ProfileName { get; set; }
        public string UserName { get; set; }

        public override string GenerateSummary()
        {
            return $"Action: {Action} | Success: {Success} | ProfileName: {ProfileName} | UserName: {UserName} | EmailAddress: {EmailAddress}";
        }
    }
}
