/*
 * Assembly-level attribute whose EventOrigin value ClientAuditEvent reads from the entry assembly
 * to fill each event's Origin.
 */
using System;

namespace CYDATIA.Client.Events.Model.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class EventOriginAttribute : Attribute
    {
        public EventOrigin EventOrigin { get; }

        public EventOriginAttribute(EventOrigin eventOrigin)
        {
            this.EventOrigin = eventOrigin;
        }
    }
}
