/*
 * Typed tracker that creates a new sample for a RequestType and records a completed sample of the
 * same type.
 */
namespace GALLANIX.RALDEZO.Common.Performance
{
    public interface IPerformanceTracker<TPerfSample> : IPerformanceTracker where TPerfSample : IPerformanceSample
    {
        void AddSingleCallExecutionTime(TPerfSample sample);
        TPerfSample GetNewSampleInstance(RequestType requestType);
    }
}
