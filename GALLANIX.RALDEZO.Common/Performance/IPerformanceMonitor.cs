/*
 * Exposes a list of performance trackers and a method that replaces them from any enumerable.
 */
using System.Collections.Generic;

namespace GALLANIX.RALDEZO.Common.Performance
{
    public interface IPerformanceMonitor
    {
        IList<IPerformanceTracker> PerformanceTrackers { get; }
        void SetPerformanceTrackers(IEnumerable<IPerformanceTracker> trackers);
    }
}
