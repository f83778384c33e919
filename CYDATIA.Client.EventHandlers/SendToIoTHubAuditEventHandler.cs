/*
 * Turns each client audit event into JSON and sends it over a named pipe to the SCM target with
 * the command "SendMessageToIoT". Events whose origin is the SCM are skipped, so nothing is echoed
 * back there. The public constructor opens its own pipe client on a fixed pipe name, and the
 * internal one takes a supplied client. Dispose releases whichever client is held.
 */
using AsyncPipes;
using GALLANIX.RALDEZO.EventManagement;
using Newtonsoft.Json;
using CYDATIA.Client.Events.Model;
using System;
using static BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants;

namespace CYDATIA.Client.EventHandlers
{
    internal class SendToIoTHubAuditEventHandler : IEventHandler<IClientAuditEvent>, IDisposable
    {
        private INamedPipeStreamClient _namedPipeClient;
        
        public SendToIoTHubAuditEventHandler()
        {
            _namedPipeClient = new NamedPipeStreamClient(
                Pipe.Names.OutlookAssistantSCMPipe);
        }

        /// <summary>
        /// A client passed in here is owned by this handler from then on, and Dispose will dispose
        /// it.
        /// </summary>
        internal SendToIoTHubAuditEventHandler(INamedPipeStreamClient namedPipeClient)
        {
            _namedPipeClient = namedPipeClient;
        }

        public void Dispose()
        {
            if (_namedPipeClient != null)
            {
                ((IDisposable)_namedPipeClient).Dispose();
            }
        }

        public void HandleEvent(IClientAuditEvent clientAuditEvent)
        {
            // all events from the SCM will be sent to them, but there is no
            // need for the SCM to send back any events so ignore those
            if (clientAuditEvent.Origin != EventOrigin.SCM)
            {
                // Newtonsoft serializes the event's runtime type, so properties of the concrete
                // event class are included in the JSON.
                var json = JsonConvert.SerializeObject(clientAuditEvent);

                _namedPipeClient.SendMessage(
                    Pipe.Targets.Client,
                    Pipe.Targets.OutlookAssistantSCM,
                    "SendMessageToIoT",
                    json,
                    null);
            }
        }
    }
}
