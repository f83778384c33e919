/*
 * Sends client audit events to the Windows event log through the injected publisher, but only when
 * they are rated High severity or above. They must also be one of four event types: Outlook
 * version change, sign-in, unhandled exception or profile action. Any other event is dropped
 * silently.
 */
using GALLANIX.RALDEZO.EventManagement;
using CYDATIA.Client.Events.Model;
using CYDATIA.Client.WindowsEventPublisher;

namespace CYDATIA.Client.EventHandlers
{
    internal class SendToEventViewerAuditEventHandler : IEventHandler<IClientAuditEvent>
    {
        private readonly IWindowsEventLogPublisher _windowsEventPublisher;

        public SendToEventViewerAuditEventHandler(IWindowsEventLogPublisher windowsEventPublisher)
        {
            _windowsEventPublisher = windowsEventPublisher;
        }

        public void HandleEvent(IClientAuditEvent clientAuditEvent)
        {
            if (ShouldPublishEventToEventViewer(clientAuditEvent))
            {
                _windowsEventPublisher.Publish(clientAuditEvent);
            }
        }

        private bool ShouldPublishEventToEventViewer(IClientAuditEvent clientAuditEvent)
        {
            // The severity check runs first, so an event of a listed type that is below High is
            // still rejected.
            if (clientAuditEvent.Severity < EventSeverity.High)
            {
                return false;
            }

            if (clientAuditEvent is CydatiaClientOutlookVersionChangedAuditEvent ||
                clientAuditEvent is CydatiaClientSignedInAuditEvent ||
                clientAuditEvent is CydatiaClientUnhandledExceptionAuditEvent ||
                clientAuditEvent is CydatiaClientProfileActionTakenAuditEvent)
            {
                return true;
            }

            return false;
        }
    }
}
