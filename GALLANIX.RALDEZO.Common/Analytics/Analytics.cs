using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using GALLANIX.Common.Configuration;
using GALLANIX.RALDEZO.Common.Logging;
using LogManager = GALLANIX.RALDEZO.Common.Logging.LogManager;

namespace GALLANIX.RALDEZO.Common.Analytics
{
    /// <summary>
    /// Forwards events to the shared sender only while telemetry is enabled in settings.
    /// </summary>
    public class Analytics : IAnalytics
    {
        private static readonly ILogger s_logger = LogManager.GetInstance<Analytics>();

        /// <summary>
        /// Lazy so the sender and its event hub setup are only created once an event is actually
        /// sent while enabled.
        /// </summary>
        private readonly Lazy<EventSender> _sender = new Lazy<EventSender>(() => EventSender.Instance);

        public void SendEvent(AnalyticsEvent evt)
        {
            if (IsEnabled)
            {
                _sender.Value.SendEvent(evt);
            }
        }

        public void SendEvents(IEnumerable<AnalyticsEvent> events)
        {
            if (IsEnabled)
            {
                _sender.Value.SendEvents(events);
            }
        }

        private static bool TelemetryEnabled()
        {
            try
            {
                var flag = CommonSettingsManager.CommonSettings["Telemetry Enabled"];
                // Enabled needs both a "true" flag and a non-empty hub name; any read error counts
                // as disabled.
                if (!string.IsNullOrEmpty(flag) && bool.TryParse(flag, out var enabled) && enabled)
                {
                    return !string.IsNullOrEmpty(CommonSettingsManager.CommonSettings["Telemetry Event Hub"]);
                }
            }
            catch (Exception e)
            {
                s_logger.Error("Failed to read telemetry settings: " + e.WalkWithType());
            }

            return false;
        }

        private bool IsEnabled
        {
            get
            {
                try
                {
                    // Telemetry is always off on machines in this user domain.
                    if (Environment.UserDomainName == "EXAMPLECORP")
                    {
                        return false;
                    }

                    var cache = MemoryCache.Default;
                    // The setting is cached for one minute, so a settings change takes up to a
                    // minute to apply.
                    if (!cache.Contains("TelemetryEnabled") || cache["TelemetryEnabled"] == null)
                    {
                        var isEnabled = TelemetryEnabled();
                        cache.Set("TelemetryEnabled", isEnabled, new CacheItemPolicy()
                        {
                            AbsoluteExpiration = DateTimeOffset.UtcNow.AddMinutes(1)
                        });
                    }
                    return (bool)cache["TelemetryEnabled"];
                }
                catch
                {
                    // Any failure reading the cache or settings disables sending rather than
                    // throwing.
                    return false;
                }

            }
        }
    }
}
