/*
 * A performance sample that also records the response size in bytes.
 */
namespace GALLANIX.RALDEZO.Common.Performance
{
    public interface IThroughputPerformanceSample : IPerformanceSample
    {
        void SetResponseSize(long responseSizeBytes);
    }
}
