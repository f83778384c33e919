/*
 * Typed pool that hands out PoolItem<T> wrappers, which callers return through SendBackToPool.
 */
using System;

namespace GALLANIX.RALDEZO.Common.ResourcePool
{
    public interface IResourcePool<T> : IResourcePool, IDisposable where T : class
    {
        new PoolItem<T> GetItem();
        void SendBackToPool(PoolItem<T> item);
    }
}
