/*
 * Defines three layered call contexts: a base that holds the sender, one that adds a performance
 * tracker and its current sample, and one that adds a resource pool and a way to take a PoolItem
 * from it.
 */
using GALLANIX.RALDEZO.Common.Performance;
using GALLANIX.RALDEZO.Common.ResourcePool;

namespace GALLANIX.RALDEZO.Common.ServiceExecution
{
    public interface ICallContext
    {
        object Sender { get; set; }
    }

    public interface ICallContext<TPerfSample> : ICallContext
        where TPerfSample : IPerformanceSample
    {
        IPerformanceTracker<TPerfSample> PerfTracker { get; set; }
        TPerfSample PerfTrackerSample { get; set; }
    }

    public interface ICallContext<TResource, TPerfSample> : ICallContext<TPerfSample>, ICallContext
        where TResource : class
        where TPerfSample : IPerformanceSample
    {
        IResourcePool<TResource> ResourcePool { get; set; }

        PoolItem<TResource> GetResourcePoolItem();
    }
}
