/*
 * Perf-counter analytics agent controlled through parameterless Start and Stop calls.
 */
using BravoTro.Bcl.PerfCounters;

namespace GALLANIX.RALDEZO.Common.PerfCounters
{
    public interface IPerfCountersAnalyticsAgent
    {
        void Start();
        void Stop();
    }
}
