namespace GALLANIX.RALDEZO.Common.Performance
{
    /// <summary>
    /// Used by the MethodPerformanceTracker to send updates to the tracker each recorded sample
    /// </summary>
    public class MethodPerformanceSample : IPerformanceSample
    {
        public long ResponseTimeMS { get; private set; }

        public MethodPerformanceSample()
        {
        }

        public void SetResponseTime(long responseTimeMS)
        {
            this.ResponseTimeMS = responseTimeMS;
        }
    }
}
