using System;
using System.Collections.Concurrent;
using System.Threading;

namespace GALLANIX.RALDEZO.Common.ResourcePool
{
    /// <summary>
    /// NOTE: This has been deprecated in favor of ElasticResourcePool which is faster and simpler
    /// 
    /// This is perfectly usable and is a proper implementation of
    /// IResourcePool but ElasticResourcePool is faster, simpler, and has
    /// more features
    /// </summary>
    /// <typeparam name="T"></typeparam>
	[Obsolete("This is perfectly usable and is a proper implementation of IResourcePool but ElasticResourcePool is faster, simpler, and has more features")]
	public abstract class ResourcePool<T> : IResourcePool<T> where T : class
    {
        private object _poolLock = new object();

        protected abstract T CreateResource(ResourcePool<T> pool);

        public ResourcePool() : this(-1) { }

        /// <summary>
        /// Pool to maintain the references to the free/unused artifacts
        /// </summary>
        protected ConcurrentQueue<PoolItem<T>> _freeItems = new ConcurrentQueue<PoolItem<T>>();

        /// <summary>
        /// This is the queue that holds on to waiting threads until an artifact arrives in case the basket is full while a new artifact is requested
        /// </summary>
        private ConcurrentQueue<AutoResetEvent> _waitLocks = new ConcurrentQueue<AutoResetEvent>();

        /// <summary>
        /// This is the sync context that links each thread with an artifact once it arrives
        /// </summary>
        private ConcurrentDictionary<AutoResetEvent, PoolItem<T>> _syncContext = new ConcurrentDictionary<AutoResetEvent, PoolItem<T>>();

        public ResourcePool(int timeout)
        {
            CheckoutTimeout = timeout;
        }

        public int Count { get; private set; }

        public int FreeCount { get { return _freeItems.Count; } }

        /// <summary>
        /// The maximum number of connections that can be pooled. Once Count reaches this number, the next
        /// request for another connection in the pool will block until we are back under the MaxCount
        /// </summary>
        public virtual int MaxCount { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Checkout() counts as an active use of a pooled resource.  Once a pooled object is checked out
        /// we will start the TimeoutTimer AND setup a callback method to execute if the timer runs
        /// out before the object is checked back into the pool.
        /// 
        /// This value is in milliseconds.  To turn checkout timers off set this to a value of -1 (default).
        /// </summary>
        public int CheckoutTimeout { get; private set; }

        protected virtual void CleanupResource(T resource)
        {
        }

        protected virtual void ResourceTimedOut(T resource)
        {
            CleanupResource(resource);
        }

        protected virtual bool IsResourceHealthy(T resource)
        {
            return true;
        }

        public virtual void Dispose()
        {
            lock (_poolLock)
            {
                // Disposing is allowed only when every created item is back in the free queue,
                // because items still checked out would otherwise return to a pool whose queues
                // are gone.
                if (Count != _freeItems.Count)
                {
                    throw new InvalidOperationException("Cannot dispose the resource pool while one or more pooled items are in use");
                }
                foreach (PoolItem<T> item in _freeItems)
                {
                    CleanupResource(item.Resource);
                    item.Cleanup();
                }
                Count = 0;
                // The queues are nulled after cleanup, so any later GetItem or SendBackToPool on
                // this pool fails.
                _freeItems = null;
                _waitLocks = null;
                _syncContext = null;
            }
        }

        IDisposable IResourcePool.GetItem() => GetItem();

        public PoolItem<T> GetItem()
        {
            // tries to take an artifact from the basket of free artifacts
            PoolItem<T> t;
            // The first attempt runs without the pool lock. The second attempt under the lock
            // closes the race where an item arrives between the failed attempt and registering to
            // wait.
            if (!TryGetItem(out t))
            {
                //there are no free artifacts available right now so
                //create a place for the caller to wait until the resource has returned
                AutoResetEvent sync = null;
                lock (_poolLock)
                {
                    if (!TryGetItem(out t))
                    {
                        sync = new AutoResetEvent(false);
                        _waitLocks.Enqueue(sync);
                    }
                }
                if (sync != null)
                {
                    // This blocks with no timeout until SendBackToPool hands an item to this event
                    // through _syncContext.
                    sync.WaitOne();
                    _syncContext.TryRemove(sync, out t);
                    sync.Dispose();
                }
            }

            // An unhealthy resource is cleaned up and dropped from Count, and the method recurses
            // until it gets a healthy item or creation throws.
            if (!IsResourceHealthy(t.Resource))
            {
                lock (_poolLock)
                {
                    CleanupResource(t.Resource);
                    Count--;
                }
                t = null;
                return GetItem();
            }
            t.Checkout();
            return t;
        }

        private bool TryGetItem(out PoolItem<T> item)
        {
            // tries to take an artifact from the basket of free artifacts
            if (_freeItems.TryDequeue(out item))
            {
                return true;
            }

            //if there are no free artifacts available right now, try to create a new one
            lock (_poolLock)
            {
                // CreateResource is called every time the free queue is empty, and the subclass
                // caps the pool by returning null. A null result when Count is 0 means the pool
                // can never serve a caller, so it throws instead of waiting forever.
                var res = CreateResource(this);
                if (res == null && Count == 0)
                {
                    throw new InvalidOperationException("Pool empty and no item created");
                }

                if (res != null)
                {
                    Count++;
                    item = new PoolItem<T>(this, res, CheckoutTimeout, ResourceTimedOut);
                }
                else
                {
                    item = null;
                }

                return item != null;
            }
        }

        // It's time to return an artifact back to the pool
        public void SendBackToPool(PoolItem<T> item)
        {
            // The timer is stopped before the item is handed on, so its timeout cannot fire while
            // it sits free or moves to the next caller.
            item.Checkin();
            lock (_poolLock)
            {
                //if there is a waiting call then circumvent the basket of free artifacts and send it directly to the waiting call
                AutoResetEvent waitLock;
                // A waiting caller takes precedence over the free queue. Doing this under the pool
                // lock pairs with the locked wait registration in GetItem.
                if (_waitLocks.TryDequeue(out waitLock))
                {
                    _syncContext.TryAdd(waitLock, item);
                    waitLock.Set();
                }
                else //otherwise just put it in the basket of free artifacts to be used on new incoming requests
                {
                    _freeItems.Enqueue(item);
                }
            }
        }
    }
}
