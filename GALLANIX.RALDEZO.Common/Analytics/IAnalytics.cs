using System.Collections.Generic;

namespace GALLANIX.RALDEZO.Common.Analytics
{
    /// <summary>
    /// Sends analytics events; an implementation may ignore them when disabled.
    /// </summary>
    public interface IAnalytics
    {
        void SendEvent(AnalyticsEvent evt);

        void SendEvents(IEnumerable<AnalyticsEvent> events);
    }
}
