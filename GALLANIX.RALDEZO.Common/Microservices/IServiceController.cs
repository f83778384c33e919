/*
 * An enumerable microservice collection indexed by name: services are added, then Run takes a
 * wait-on-fault TimeSpan and an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GALLANIX.RALDEZO.Common.Microservices
{
    public interface IServiceController : IEnumerable<IMicroservice>, IDisposable
    {
        IMicroservice this[string name] { get; }

        void Add(IMicroservice service);

        void Run(TimeSpan waitOnFault, CancellationToken cancellationToken = default(CancellationToken));
    }
}
