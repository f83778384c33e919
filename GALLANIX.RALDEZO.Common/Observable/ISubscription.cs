using System;

namespace GALLANIX.RALDEZO.Common.Observable
{
    /// <summary>
    ///     Represents a subscription to a stream.
    /// </summary>
    public interface ISubscription : IDisposable
    {
        /// <summary>
        /// Reports whether the subscription still receives items from its stream.
        /// </summary>
        bool IsActive { get; }
    }
}
