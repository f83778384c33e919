/*
 * Turns a client audit event into one Windows event log entry. Publish picks a source name from
 * the event's origin, builds a multi-line message from the event's fields and its generated
 * summary, and maps its severity to an entry type. It then hands all three to the injected
 * IWindowsEventLogger. Origins and severities that are not listed fall back to defaults instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using CYDATIA.Client.Events.Model;

namespace CYDATIA.Client.WindowsEventPublisher
{
    internal class WindowsEventLogPublisher : IWindowsEventLogPublisher
    {
        /// <summary>
        /// Publish writes only through this logger and does no event log writing itself.
        /// </summary>
        private readonly IWindowsEventLogger _windowsEventLogger;

        public WindowsEventLogPublisher(IWindowsEventLogger windowsEventLogger)
        {
            _windowsEventLogger = windowsEventLogger;
        }

        public void Publish(IClientAuditEvent clientAuditEvent)
        {
            var source = GetLogSource(clientAuditEvent.Origin);
            // The message is the event text, then a blank line, then one labelled line each for
            // event id, event type, device id (taken from EntityId) and the generated summary.
            var message = $"{clientAuditEvent.Message}{Environment.NewLine}{Environment.NewLine}Event Id: {clientAuditEvent.EventId}{Environment.NewLine}Event Type: {clientAuditEvent.EventType}{Environment.NewLine}Device Id: {clientAuditEvent.EntityId}{Environment.NewLine}Summary: {clientAuditEvent.GenerateSummary()}";
            var type = GetEventLogEntryType(clientAuditEvent.Severity);
            // The source name is passed on unchanged; with the default logger, EventLog.WriteEntry
            // tries to register an unknown source on first use, and that needs elevated rights.
            _windowsEventLogger.WriteEntry(source, message, type);
        }

        /// <summary>
        /// Information, Warning and Error map one to one; any other value, including an undefined
        /// number cast to EventSeverity, becomes Information.
        /// </summary>
        private EventLogEntryType GetEventLogEntryType(EventSeverity severity)
        {
            switch (severity)
            {
                case EventSeverity.Information:
                    return EventLogEntryType.Information;
                case EventSeverity.Warning:
                    return EventLogEntryType.Warning;
                case EventSeverity.Error:
                    return EventLogEntryType.Error;
                default:
                    return EventLogEntryType.Information;
            }
        }

        /// <summary>
        /// Every origin resolves to a source name; origins not listed fall back to the generic
        /// "BravoTro Outlook Assistant" source rather than failing.
        /// </summary>
        private string GetLogSource(EventOrigin origin)
        {
            string source;
            switch (origin)
            {
                case EventOrigin.CydatiaClient:
                    source = "BravoTro Outlook Assistant UI";
                    break;
                // This origin is the only one whose source name lacks the common "BravoTro Outlook
                // Assistant" prefix.
                case EventOrigin.BabyCydatia:
                    source = "Baby Cydatia UI";
                    break;
                case EventOrigin.Service:
                    source = "BravoTro Outlook Assistant Service";
                    break;
                case EventOrigin.SCM:
                    source = "BravoTro Outlook Assistant SCM";
                    break;
                case EventOrigin.MapiHelper:
                    source = "BravoTro Outlook Assistant MAPI Helper";
                    break;
                case EventOrigin.Migrator:
                    source = "BravoTro Outlook Assistant Migrator";
                    break;
                case EventOrigin.ProfileCreator:
                    source = "BravoTro Outlook Assistant Profile Creator";
                    break;
                default:
                    source = "BravoTro Outlook Assistant";
                    break;

            }

            return source;
        }
    }

    /// <summary>
    /// Consumers depend on this public contract, while the implementing class stays internal and is
    /// reached through the Ninject bindings.
    /// </summary>
    public interface IWindowsEventLogPublisher
    {
        void Publish(IClientAuditEvent clientAuditEvent);
    }
}
