using System;

namespace GALLANIX.RALDEZO.Common.Observable
{
    /// <summary>
    ///     Represents a class that consumes heartbeat signals.
    /// </summary>
    /// <remarks>
    ///     For every heartbeat the internal counter is incremented, and when it is divisible by
    ///     <see cref="HeartbeatMultiple" /> <see cref="IObserver{T}.OnNext" />
    ///     is called.
    /// </remarks>
    public interface IHeartbeatObserver : IObserver<Heartbeat>
    {
        /// <summary>
        ///     Represents the number of heartbeats that should occurr before the Heart invokes
        ///     <see cref="IObserver{Heartbeat}.OnNext" />
        /// </summary>
        int HeartbeatMultiple { get; }
    }
}
