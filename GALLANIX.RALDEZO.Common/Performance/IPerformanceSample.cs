/*
 * A performance sample whose response time is set in milliseconds.
 */
namespace GALLANIX.RALDEZO.Common.Performance
{
    public interface IPerformanceSample
    {
        void SetResponseTime(long responseTimeMS);
    }
}
