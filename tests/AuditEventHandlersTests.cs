using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using AsyncPipes;
using CYDATIA.Client.Events.Model;
using GALLANIX.RALDEZO.EventManagement;
using Ninject;
using Xunit;
using static BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants;

namespace Tests
{
    [Collection("SCM pipe")]
    public class AuditEventHandlersTests
    {
        private static IEventDispatcher Dispatcher()
        {
            // The modules the programs' kernels load for audit events.
            var kernel = new StandardKernel();
            kernel.Load(
                new CYDATIA.Client.Events.NinjectModule(),
                new CYDATIA.Client.EventHandlers.NinjectModule(),
                new CYDATIA.Client.WindowsEventPublisher.NinjectModule(),
                new GALLANIX.RALDEZO.EventManagement.NinjectModule());
            return kernel.Get<IEventDispatcher>();
        }

        private static bool InEventLog(string text)
        {
            return EventLog.GetEventLogs().Any(log => log.Entries.Cast<EventLogEntry>().Any(e => e.Message.Contains(text)));
        }

        [Fact]
        public void AuditEventsGoToTheEventLogAndTheScmPipeByTheirRules()
        {
            var piped = new System.Collections.Concurrent.ConcurrentQueue<ActionMessage>();
            var arrived = new AutoResetEvent(false);
            using (var scm = new NamedPipeStreamServer(Pipe.Names.OutlookAssistantSCMPipe))
            {
                scm.MessageReceived += (sender, args) =>
                {
                    piped.Enqueue((ActionMessage)MessageSerializers.DeserializeMessage(args.Message));
                    arrived.Set();
                };
                var dispatcher = Dispatcher();
                var crash = new CydatiaClientUnhandledExceptionAuditEvent(Guid.NewGuid()) { Severity = EventSeverity.Fatal, Message = "crash " + Guid.NewGuid() };
                var signIn = new CydatiaClientSignedInAuditEvent(Guid.NewGuid()) { Message = "sign-in " + Guid.NewGuid() };
                var fromScm = new CydatiaClientUnhandledExceptionAuditEvent(Guid.NewGuid()) { Severity = EventSeverity.Fatal, Origin = EventOrigin.SCM, Message = "scm " + Guid.NewGuid() };

                dispatcher.Dispatch<IClientAuditEvent>(fromScm);
                dispatcher.Dispatch<IClientAuditEvent>(crash);
                dispatcher.Dispatch<IClientAuditEvent>(signIn);

                Assert.True(arrived.WaitOne(10000) && (piped.Count == 2 || arrived.WaitOne(10000)));
                Assert.All(piped, message => Assert.Equal("SendMessageToIoT", message.Action));
                Assert.Contains(piped, message => message.Data.Contains(crash.Message));
                Assert.Contains(piped, message => message.Data.Contains(signIn.Message));
                Assert.DoesNotContain(piped, message => message.Data.Contains(fromScm.Message));
                Assert.True(InEventLog(crash.Message));
                Assert.True(InEventLog(fromScm.Message));
                Assert.False(InEventLog(signIn.Message));
            }
        }
    }
}
