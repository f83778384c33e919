using System;
using System.Net;
using System.Threading;

namespace GALLANIX.RALDEZO.Common.ResourcePool
{
    /// <summary>
    /// A ResourcePool implementation that simply queries the .NET ServicePoint's max connection limit per Uri stored
    /// as a static.  The allowable connections are managed and constrained by the framework, this pool implementation
    /// will requery this number on each metric query and use it with respect to all ServicePointControlledPool instances
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class ServicePointControlledPool<T> : IResourcePool<T> where T : class
    {
        public Uri ServicePointUri { get; set; }

        /// <summary>
        /// If any other resources need to be cleaned up after usage in addition to returning them to the pool, this method
        /// allows for it's implementation
        /// </summary>
        /// <param name="resource"></param>
        protected virtual void CleanupResource(T resource) { }

        // below is the main difference between the ResourcePool implementation and this -
        // managing the quantity of available resources
        private long instanceCount;
        protected abstract T CreateResource();

        public ServicePointControlledPool()
        {
            instanceCount = 0;
        }

        public PoolItem<T> GetItem()
        {
            // Only the live count is kept, updated with Interlocked so that concurrent callers
            // stay consistent. GetItem never blocks or checks MaxCount.
            Interlocked.Increment(ref instanceCount);
            // A timeout of -1 with no callback means the item never gets a checkout timer.
            return new PoolItem<T>(this, CreateResource(), -1, null);
        }

        public void SendBackToPool(PoolItem<T> item)
        {
            Interlocked.Decrement(ref instanceCount);
            CleanupResource(item);
        }

        /// <summary>
        /// The cast to int assumes the number of live items stays within int range.
        /// </summary>
        public int Count => (int)Interlocked.Read(ref instanceCount);

        /// <summary>
        /// This can be negative when more items are out than the current connection limit allows,
        /// because GetItem does not enforce that limit.
        /// </summary>
        public int FreeCount => MaxCount - Count;

        public int MaxCount
        {
            get
            {
                if (ServicePointUri == null)
                {
                    return ServicePointManager.DefaultConnectionLimit;
                }

                // With a Uri set, the limit is the one for that endpoint. Without one, it is the
                // process-wide default.
                return ServicePointManager.FindServicePoint(ServicePointUri).ConnectionLimit;
            }
        }

        IDisposable IResourcePool.GetItem() => GetItem();

        public void Dispose()
        { }
    }

}
