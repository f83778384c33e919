/*
 * Audit event recording desktop lock, screen saver and logon state, stamped at construction with
 * the current UTC time and a fresh correlation id.
 */
using System;
using GALLANIX.RALDEZO.EventManagement;

namespace CYDATIA.Client.Events.Model
{
    public class CydatiaClientDesktopStatusAuditEvent : ClientAuditEvent
    {
        public CydatiaClientDesktopStatusAuditEvent(Guid? entityId) : base("CydatiaClientDesktopStatusAuditEvent", EventSeverity.Information)
        {
            EventTime = DateTime.UtcNow;
            CorrelationId = Guid.NewGuid();
            EntityId = entityId;
        }

        public bool IsLocked { get; set; }
        public bool IsScreenSaverActive { get; set; }
        public bool IsLoggedOn { get; set; }

        /// <summary>
        /// Example output: "IsLocked: True | IsScreenSaverActive: False | IsLoggedOn: True".
        /// </summary>
        public override string GenerateSummary()
        {
            return $"IsLocked: {IsLocked} | IsScreenSaverActive: {IsScreenSaverActive} | IsLoggedOn: {IsLoggedOn}";
        }
    }
}
