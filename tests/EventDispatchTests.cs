using System.Collections.Generic;
using CYDATIA.Client.Events.Model;
using GALLANIX.RALDEZO.EventManagement;
using Ninject;
using Xunit;

namespace Tests
{
    public class EventDispatchTests
    {
        public class RecordingHandler : IEventHandler<IClientAuditEvent>
        {
            public static readonly List<IClientAuditEvent> Handled = new List<IClientAuditEvent>();

            public void HandleEvent(IClientAuditEvent @event)
            {
                Handled.Add(@event);
            }
        }

        [Fact]
        public void AnAuditEventReachesTheRegisteredHandler()
        {
            var kernel = new StandardKernel(new GALLANIX.RALDEZO.EventManagement.NinjectModule(), new CYDATIA.Client.Events.NinjectModule());
            kernel.Bind<IEventHandler>().To<RecordingHandler>();
            var dispatcher = kernel.Get<IEventDispatcher>();
            var signedIn = new CydatiaClientSignedInAuditEvent(System.Guid.NewGuid());

            dispatcher.Dispatch<IClientAuditEvent>(signedIn);

            Assert.Same(dispatcher, kernel.Get<IEventDispatcher>());
            Assert.Contains(signedIn, RecordingHandler.Handled);
        }
    }
}
