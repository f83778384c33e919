/*
 * Untyped pool view with current, free and maximum counts, and an item returned as IDisposable.
 */
using System;

namespace GALLANIX.RALDEZO.Common.ResourcePool
{
    public interface IResourcePool
    {
        int Count { get; }
        int FreeCount { get; }
        int MaxCount { get; }
        IDisposable GetItem();
    }
}
