/*
 * Wraps one pooled resource for a caller. Disposing the item returns it to its owning pool rather
 * than destroying the resource. When a timeout and a callback are supplied, a one-shot timer runs
 * from Checkout until Checkin and invokes the callback with the resource if it fires. Cleanup
 * releases that timer when the pool discards the item.
 */
using System;
using System.Timers;

namespace GALLANIX.RALDEZO.Common.ResourcePool
{
    public sealed class PoolItem<T> : IResourcePoolItem, IDisposable where T : class
    {

        public int Id { get; }
        private readonly IResourcePool<T> _pool;
        public static implicit operator T(PoolItem<T> item) => item.Resource;
        public T Resource { get { return _resource; } }
        private T _resource;

        private Timer _timer;
        private Action<T> _onTimeout;

        /// <summary>
        /// Static per closed generic type, so Ids count up across all PoolItem instances with the
        /// same T, starting at 1.
        /// </summary>
        public static int Seed = 0;


        internal PoolItem(IResourcePool<T> pool, T resource, int timeoutMS = -1, Action<T> onTimeout = null)
        {
            _pool = pool;
            _resource = resource;
            PoolItem<T>.Seed++;
            Id = PoolItem<T>.Seed;

            // A timer is created only for a timeout of 0 or more together with a non-null
            // callback. The pools pass -1 to turn timeout tracking off, and then Checkout and
            // Checkin do nothing.
            if (timeoutMS > -1 && onTimeout != null)
            {
                _onTimeout = onTimeout;
                _timer = new Timer(timeoutMS);
                _timer.Elapsed += TimeoutTimer_Elapsed;
                _timer.AutoReset = false;
            }
        }

        private void TimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_onTimeout != null)
                _onTimeout(_resource);
        }

        public void Checkout()
        {
            if (_timer != null)
                _timer.Start();
        }

        public void Checkin()
        {
            if (_timer != null)
                _timer.Stop();
        }

        /// <summary>
        /// Supports "using" blocks: disposal hands the item back through SendBackToPool, and the
        /// pool decides whether to keep it or clean it up.
        /// </summary>
        public void Dispose() => _pool.SendBackToPool(this);

        /// <summary>
        /// Disposes only the timer; releasing the resource itself is left to the pool's
        /// CleanupResource.
        /// </summary>
        public void Cleanup()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
        }
    }
}
