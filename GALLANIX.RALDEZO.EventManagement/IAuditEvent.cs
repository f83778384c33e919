using System;
using System.Collections.Generic;

namespace GALLANIX.RALDEZO.EventManagement
{
    /// <summary>
    /// Audit event contract. EventId must be unique because it keys stored records. CorrelationId
    /// groups related audit logs and must stay unique per transaction even when one thread serves
    /// many requests. ParentCorrelationId is null only for a root. CorrelationIds holds the parent
    /// and grandparent ids when they exist, so it may be empty or shorter than two.
    /// </summary>
    public interface IAuditEvent : IEvent
    {
        /// <summary>
        /// Unique ID of the event.  Used for storage as well as a key in audit log database.
        /// </summary>
        Guid EventId { get; }

        /// <summary>
        /// The type of event.
        /// </summary>
        string EventType { get; }

        /// <summary>
        /// The action being performed
        /// </summary>
        string EventAction { get; }

        /// <summary>
        /// Identifies the source environment/application/system raising the event.
        /// </summary>
        string Environment { get; }

        /// <summary>
        /// The DeploymentID that raised the event
        /// </summary>
        string DeploymentId { get; }

        /// <summary>
        /// The value of Environment.MachineName where the event occurred.
        /// </summary>
        string MachineName { get; }

        /// <summary>
        /// Gets the correlation IDs of its parent and grandparent (if exists).
        /// </summary>
        IEnumerable<Guid> CorrelationIds { get; }

        /// <summary>
        /// Unique ID of the transaction that initiated the event.  Required for all events so that groups of audit logs can be selected.
        /// Uniqueness is required when processing multiple requests on a single threat.
        /// </summary>
        Guid CorrelationId { get; }

        /// <summary>
        /// Can be a specific Parent transaction for a set of audit logs, or NULL if this is a root.
        /// </summary>
        Guid? ParentCorrelationId { get; }

        /// <summary>
        /// The time of the event
        /// </summary>
        DateTime EventTime { get; }
    }
}
