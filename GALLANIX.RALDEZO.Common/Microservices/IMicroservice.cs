/*
 * Describes a disposable service that is run with a CancellationToken and reports exit and
 * shutdown requests through events. It carries a settable name, group name, instance number and
 * owning IServiceController.
 */
using System;
using System.Threading;

namespace GALLANIX.RALDEZO.Common.Microservices
{
    public interface IMicroservice : IDisposable
    {
        bool RestartOnExit { get; set; }

        void Run(CancellationToken token);

        event Action<IMicroservice> ServiceExitted;

        string Name { get; set; }

        IServiceController ServiceController { get; set; }
        event Action<IMicroservice> ShutdownRequestedEvent;
        int InstanceNumber { get; set; }
        string GroupName { get; set; }
    }
}
