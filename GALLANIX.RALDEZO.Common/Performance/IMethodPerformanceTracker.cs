/*
 * A MethodPerformanceSample tracker that can also record a bare execution time in milliseconds.
 */
namespace GALLANIX.RALDEZO.Common.Performance
{
    public interface IMethodPerformanceTracker : IPerformanceTracker<MethodPerformanceSample>
    {
        void AddSingleCallExecutionTime(long timeInMs);
    }
}
