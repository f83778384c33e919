/*
 * Contract for client audit events, extending IEvent with read-only identity, context, timing,
 * severity and origin fields plus a text summary; only AppVersion and OutlookVersion can be set
 * through it.
 */
using System;
using System.Collections.Generic;
using GALLANIX.RALDEZO.EventManagement;

namespace CYDATIA.Client.Events.Model
{
    public interface IClientAuditEvent : IEvent
    {
        /// <summary>
        /// Implementations may generate this on first read, as ClientAuditEvent does.
        /// </summary>
        Guid EventId { get; }
        Guid? EntityId { get; }
        string EntityName { get; }
        string EventType { get; }
        string EventAction { get; }
        string Environment { get; }
        string DeploymentId { get; }
        string MachineName { get; }
        IEnumerable<Guid> CorrelationIds { get; }
        Guid CorrelationId { get; }
        Guid? ParentCorrelationId { get; }
        DateTime EventTime { get; }
        string Message { get; }
        EventSeverity Severity { get; }
        EventOrigin Origin { get; }

        string GenerateSummary();

        string AppVersion { get; set; }
        string OutlookVersion { get; set; }
    }
}
