using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GALLANIX.RALDEZO.Common.Logging;

namespace GALLANIX.RALDEZO.Common.ResourcePool
{
    /// <summary>
    /// An improved resource pool implementation, this pool will allow for resizing of the underlying pool at any time
    /// Resizing the pool will block all check in operations until complete
    /// 
    /// Resources will only be created on Checkout calls if and only if the currently created resources are all checked out
    /// and thus all existing resources are being used.  The creation of these resources is bounded by the pool MaxSize.  
    /// 
    /// A check out call will wait until an item becomes free if and only if the MaxSize has been reached and all resources
    /// have been checked out, so MaxSize acts both as a decided max size and is also the dynamic max number of resources
    /// that are in the pool, so if the pool has been resized to be smaller than it's previous current size extra resources
    /// that are not needed will be cleaned up as the client code returns them to the pool
    /// 
    /// Resources have optional check out timeout tracking, the default implementation for this is for an unused feature but
    /// the capability is there for a resource that could provide this kind of tracking.  Resources that ever do get returned
    /// to the pool will be marked with their timeout
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class ElasticResourcePool<T> : IResourcePool<T> where T : class
    {
        /// <summary>
        /// Because the field is static in a generic class, each closed T gets its own logger
        /// instance.
        /// </summary>
        private static readonly ILogger Log = LogManager.GetInstance<ElasticResourcePool<T>>();

        /// <summary>
        /// -1 means no checkout timer, because PoolItem only creates a timer for values above -1.
        /// </summary>
        public const int DefaultMaxResourceCheckoutTime = -1;

        protected abstract T CreateResource();

        /// <summary>
        /// This blocking collection controls the production and consumption of pool items such that creating pool items AND
        /// putting them in the pool is a blocking operation as is the check out / take operation
        /// </summary>
        protected BlockingCollection<PoolItem<T>> Pool { get; private set; }

        public int MaxResourceCheckoutTimeMS { get; private set; }

        /// <summary>
        /// Each wait in GetItem is limited by this value, after which GetItem retries creating a
        /// resource before waiting again.
        /// </summary>
        public int DefaultGetItemWaitMS = 60000;

        private readonly object _countLock = new object();

        /// <summary>
        /// This starts signalled. Resize resets it so that check-ins wait until the pool has been
        /// rebuilt.
        /// </summary>
        private readonly ManualResetEventSlim _blockItemReturn = new ManualResetEventSlim(true);

        /// <summary>
        /// Each BlockingCollection made in Resize wraps this same queue, so FreeCount and Dispose
        /// always see the current free items.
        /// </summary>
        private ConcurrentQueue<PoolItem<T>> _poolBag = new ConcurrentQueue<PoolItem<T>>();

        public ElasticResourcePool(int maxSize, int maxResourceCheckoutTimeMS = DefaultMaxResourceCheckoutTime)
        {
            MaxResourceCheckoutTimeMS = maxResourceCheckoutTimeMS;
            // maxSize is the bound on free items the collection will hold, and it also serves as
            // MaxCount.
            Pool = new BlockingCollection<PoolItem<T>>(_poolBag, maxSize);
            Count = 0;
        }

        /// <summary>
        /// Current number of checked out resources.  Upon instantiting the pool this value starts out at 0 until the first resource is constructed
        /// Increasing from that point to this.Pool.BoundedCapacity must be bound by an exclusive lock
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// The total number of resources managed by this pool / the capacity of this pool, this is also equal to the
        /// minimum of the underlying queue's capacity (the maximum number of free resources) and the number of created resources
        /// </summary>
        public int MaxCount => Pool.BoundedCapacity;

        public int FreeCount => _poolBag.Count;

        /// <summary>
        /// Easily determines if the BlockingCollection is going to add more resources when needed (with the usual caveats)
        /// </summary>
        protected bool IsAcceptingNewResources => FreeCount == 0 && Count < MaxCount;

        IDisposable IResourcePool.GetItem() => GetItem();

        public PoolItem<T> GetItem()
        {
            // add resources to the BlockingCollection while FreeCount is 0 even if it hasn't reached it's max
            // size

            // If a resource could not be added, attempt to take one from the existing pool of (potentially checked in) resources
            // which may be blocked until a new resource becomes available
            if (FreeCount == 0)
            {
                // A new resource is created only when none are free. If creation is refused, the
                // TryTake below waits for one to be checked in.
                TryAddNewResource();
            }

            PoolItem<T> item;
            // The wait has no overall limit. It retries every DefaultGetItemWaitMS, for example
            // every 60 s, until some item is returned or a new one can be created.
            while (Pool.TryTake(out item, DefaultGetItemWaitMS) == false)
            {
                // try again until we get a resource at some point, resources may become checked in later
                // or we may create a new one soon later
                TryAddNewResource();
            }

            item.Checkout();
            
            return item;
        }

        /// <summary>
        /// Must be used to send back a resource that was checked out of the pool via GetItem
        /// </summary>
        /// <param name="item"></param>
        public void SendBackToPool(PoolItem<T> item)
        {
            // wait on the manual reset event being set to true (not blocked)
            _blockItemReturn.Wait();

            item.Checkin();

            // After a shrink Count can exceed MaxCount, and the surplus is discarded as it comes
            // back. For example, with MaxCount reduced to 3 and 5 items in use, the first two
            // returned items are cleaned up.
            if (Count > MaxCount || Pool.TryAdd(item) == false)
            {
                // if a resource is returned to the pool and the pool has been resized to be smaller and the resource count is reduced
                // the pool will no longer take it back
                Log.Info("Pool rejected an attempt to send back a checked out PoolItem - cleaning up the item resource and removing it from the pool");
                lock(_countLock) { Count--; }
                CleanupResource(item.Resource);
                item.Cleanup();
            }


        }

        /// <summary>
        /// Reduce the MaxCount of the pool by this amount, queued up resources will be returned last
        /// </summary>
        /// <param name="reduceBy">the amount to reduce the pool MaxCount by</param>
        /// <param name="minimum">the minimum resulting MaxCount after reducing the pool MaxCount, throws on zero or negative values</param>
        public void Reduce(int reduceBy, int minimum = 1)
        {
            // Only minimum is validated here. A reduceBy of zero or less is not rejected and would
            // grow or keep the size, subject to Resize's own check.
            Guard.ArgumentNotZeroOrNegativeValue(minimum, nameof(minimum));

            Log.Info("Attempting to reduce resource pool size by {0}", reduceBy);
            lock (_countLock)
            {
                // For example, MaxCount 10 with reduceBy 4 gives 6, so Resize(6) runs. With
                // minimum 7 nothing changes.
                int newSize = MaxCount - reduceBy;
                if (newSize >= minimum)
                {
                    Resize(newSize);
                }
            }
        }

        /// <summary>
        /// Creates a new Pool of size newMaxCount and returns all queued free resources
        /// according to the diff between the new MaxSize and the number of queued free resources
        /// in seemingly abritrary order.  Checked out resources will still be able to return to the pool
        /// but will be dumped as long as the pool count is larger than its max size upon their return.
        /// Remaining free resources that did not make the cut will be disposed with CleanupResource
        /// </summary>
        /// <param name="newMaxCount">The new MaxSize of the pool to be respected and used from this point onward</param>
        public void Resize(int newMaxCount)
        {
            Guard.ArgumentNotZeroOrNegativeValue(newMaxCount, nameof(newMaxCount));

            // The early return skips the rebuild, so returns are not blocked when the size is
            // unchanged.
            if (newMaxCount == this.MaxCount)
            {
                return;
            }

            Log.Debug("Resizing resource pool from MaxCount of {0} to {1}", MaxCount, newMaxCount);

            // The return gate is reset before the count lock is taken, so check-ins pause during
            // the whole rebuild.
            _blockItemReturn.Reset();

            try
            {                 
                lock (_countLock)                
                {                    
                    List<PoolItem<T>> returnSet = new List<PoolItem<T>>();

                    PoolItem<T> item;
                    // empty the queue, adding free items to be up to the new size to a return set, all others are disposed of
                    while (Pool.TryTake(out item))
                    {
                        // Free items up to newMaxCount are kept and the rest are released now,
                        // because the smaller pool could not hold them.
                        if (returnSet.Count < newMaxCount)
                        {
                            returnSet.Add(item);
                        }
                        else
                        {
                            Count--;
                            CleanupResource(item.Resource);
                            item.Cleanup();
                        }
                    }

                    // create the new underlying collection and respect the new bounds
                    Pool = new BlockingCollection<PoolItem<T>>(_poolBag, newMaxCount);

                    // take the return set out of the count and refill the pool with it
                    Count -= returnSet.Count;

                    foreach (var returnItem in returnSet)
                    {
                        if (Pool.TryAdd(returnItem))
                        {
                            Count++;
                        }
                    }

                    // NOTE: we do not backfill the pool with new resources after resize
                    // as client code needs to manage these resources anyway in it's GetItem() implementation
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                _blockItemReturn.Set();
            }
        }

        /// <summary>
        /// Atomcially create a new resource, increment the count, and add it to the pool - don't add it only if the count increment and bound is reached / crossed
        /// </summary>
        /// <returns>whether a new resource was added to the pool or not</returns>
        protected bool TryAddNewResource()
        {
            // if we have not reached the max number of resources we can create a new one
            lock (_countLock)
            {
                // The check, the creation and the increment all happen under _countLock, so
                // concurrent callers cannot create more than MaxCount resources.
                if (IsAcceptingNewResources)
                {
                    T resource = CreateResource();
                    var item = new PoolItem<T>(this, resource, MaxResourceCheckoutTimeMS, ResourceTimedOut);

                    // If TryAdd fails, the new resource is neither counted nor cleaned up.
                    if (Pool.TryAdd(item))
                    {
                        Count++;
                        return true;
                    }
                }
            }

            return false;
        }

        protected virtual void CleanupResource(T resource) { }
        protected virtual bool IsResourceHealthy(T resource) { return true; }
        protected virtual void ResourceTimedOut(T resource)
        {
            CleanupResource(resource);
        }
        public virtual void Dispose()
        {
            // Only free items are cleaned up. Items still checked out are not touched here.
            foreach (PoolItem<T> item in _poolBag)
            {
                CleanupResource(item.Resource);
                item.Cleanup();
            }

            Pool.Dispose();

            _blockItemReturn.Dispose();
        }
    }
}
