/*
 * Abstract base for client audit events: each subclass passes its type name and default severity,
 * and the base stamps origin and app version from the entry assembly at construction. Event ids
 * are created lazily and then kept, the environment falls back to Production, and the entity name
 * is fixed. Time and correlation fields are left for subclasses or callers to set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GALLANIX.RALDEZO.EventManagement;
using CYDATIA.Client.Events.Model.Attributes;

namespace CYDATIA.Client.Events.Model
{
    public abstract class ClientAuditEvent : IClientAuditEvent
    {
        private Guid? _eventId = null;
        private string _environment = null;

        public ClientAuditEvent(string eventType, EventSeverity defaultSeverity)
        {
            EventType = eventType;
            Severity = defaultSeverity;
            Origin = GetOrigin();
            AppVersion = Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString(3);
        }

        /// <summary>
        /// Reads the EventOriginAttribute off the entry assembly; a missing assembly or attribute
        /// yields EventOrigin.Unknown.
        /// </summary>
        private EventOrigin GetOrigin()
        {
            return (Assembly.GetEntryAssembly()
                            ?.GetCustomAttributes(typeof(EventOriginAttribute), false)
                            .FirstOrDefault() as EventOriginAttribute)?.EventOrigin ?? EventOrigin.Unknown;
        }

        /// <summary>
        /// Generated on first read and reused afterwards, so repeated reads return one id; a set
        /// replaces it.
        /// </summary>
        public Guid EventId
        {
            get
            {
                if (_eventId == null)
                {
                    _eventId = Guid.NewGuid();
                }
                return _eventId.Value;
            }

            set
            {
                _eventId = value;
            }
        }

        public string EventType { get; set; }
        public string EventAction { get; set; }

        /// <summary>
        /// Null, empty or whitespace values read back as "Production".
        /// </summary>
        public string Environment
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_environment))
                {
                    return _environment;
                }
                return "Production";
            }
            set
            {
                _environment = value;
            }
        }

        public string DeploymentId { get; set; }
        public string MachineName { get; set; }
        public IEnumerable<Guid> CorrelationIds { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid? ParentCorrelationId { get; set; }
        public DateTime EventTime { get; set; }
        public string Message { get; set; }
        public EventSeverity Severity { get; set; }
        public EventOrigin Origin { get; set; }
        public Guid? EntityId { get; set; }

        public string EntityName
        {
            get
            {
                return "cv_device";
            }
        }
        /// <summary>
        /// The base returns an empty string; subclasses override it to give a one-line summary of
        /// their own fields.
        /// </summary>
        public virtual string GenerateSummary()
        {
            return string.Empty;
        }

        public string AppVersion { get; set; }
        public string OutlookVersion { get; set; }

    }
}
