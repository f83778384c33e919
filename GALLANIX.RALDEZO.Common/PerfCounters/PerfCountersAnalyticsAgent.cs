/*
 * Turns the configured performance counters into analytics events. Start reads the configuration
 * through the injected provider and resolves the current process's counter instance name. It
 * converts the entries into PerfCounterToMonitor items and, if there are any, creates a monitor,
 * subscribes to its update event and starts it. Each update is converted into AnalyticsEvents and
 * sent to IAnalytics. Stop tears the monitor down under the same lock, so Start can be called
 * again later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GALLANIX.RALDEZO.Common.Analytics;
using GALLANIX.RALDEZO.Common.Logging;
using GALLANIX.RALDEZO.Common.PerfCounters.Config;
using BravoTro.Bcl.PerfCounters;
using BravoTro.Bcl.PerfCounters.Utils;

namespace GALLANIX.RALDEZO.Common.PerfCounters
{
    /// <summary>
    /// Analytics agent for publishing enabled performance counters
    /// The start/stop methods are thread safe, but the overall class is not inherently thread safe otherwise
    /// </summary>
    internal class PerfCountersAnalyticsAgent : IPerfCountersAnalyticsAgent
    {
        private static readonly ILogger _logger = LogManager.GetInstance<PerfCountersAnalyticsAgent>();
        /// <summary>
        /// Used when neither the counter entry nor the settings element gives an update interval.
        /// </summary>
        internal static readonly TimeSpan DefaultUpdateInterval = TimeSpan.FromMinutes(1);

        private readonly object lockObject = new object();
        private readonly Func<PerfCounterMonitorConfigSection> _configProvider;
        private readonly Func<IPerformanceCounterMonitor> _monitorFactory;
        private readonly IPerformanceCounterInstanceNameResolver _instanceNameResolver;
        private readonly INetworkInterfaceHelper _networkInterfaceHelper;
        private readonly IAnalytics _analytics;

        /// <summary>
        /// Only access this member while locking on lockObject
        /// </summary>
        private IPerformanceCounterMonitor _monitor;
        /// <summary>
        /// Set on each Start. It fills in counters that have no instance configured, and
        /// ConvertToEvents compares against it to drop the instance from events for this process.
        /// </summary>
        private string _defaultInstanceName;


        public PerfCountersAnalyticsAgent(
            Func<PerfCounterMonitorConfigSection> configProvider,
            Func<IPerformanceCounterMonitor> monitorFactory,
            IPerformanceCounterInstanceNameResolver instanceNameResolver,
            INetworkInterfaceHelper networkInterfaceHelper,
            IAnalytics analytics)
        {
            this._configProvider = configProvider;
            this._monitorFactory = monitorFactory;
            this._instanceNameResolver = instanceNameResolver;
            this._networkInterfaceHelper = networkInterfaceHelper;
            this._analytics = analytics;
        }

        public void Start()
        {
            try
            {
                // Start and Stop serialise on this lock, so the running check, the monitor
                // creation and the subscription cannot interleave with a concurrent Stop.
                lock (this.lockObject)
                {
                    // If the monitor is already running then a new monitor will not be started
                    if (this._monitor?.IsRunning ?? false)
                    {
                        return;
                    }

                    _logger.Debug("Read configuration");
                    var configuration = this._configProvider.Invoke();

                    _logger.Debug("Process configuration");
                    var machineName = ".";
                    // "." denotes the local machine. The instance name is resolved for this
                    // process's id, so counters without an explicit instance track the current
                    // process.
                    this._defaultInstanceName = this._instanceNameResolver.Resolve(machineName, Process.GetCurrentProcess().Id);
                    var countersToMonitor = ConvertConfiguration(configuration, machineName, this._defaultInstanceName, this._networkInterfaceHelper);

                    // When nothing is configured, no monitor is created. _monitor keeps its
                    // previous value, which is null after a Stop.
                    if (countersToMonitor == null || countersToMonitor.Count == 0)
                    {
                        _logger.Info("No performance counters to monitor");
                        return;
                    }

                    _logger.Debug($"Found {countersToMonitor.Count} performance counters to monitor:\r\n" + countersToMonitor.ToJson());

                    // Start the perf counter monitoring 
                    this._monitor = this._monitorFactory.Invoke();
                    // Subscribe before calling Start so that updates raised once monitoring begins
                    // are not missed.
                    this._monitor.PerfCountersUpdate += Monitor_PerfCountersUpdate;
                    _logger.Debug("Start monitor");
                    this._monitor.Start(countersToMonitor);
                }
            }
            catch (Exception e)
            {
                // Failures while reading configuration or starting the monitor are logged and
                // swallowed, so Start never throws to its caller.
                _logger.Warning("PerfCountersAnalyticsAgent.Start() threw an exception: " + e.Message);
            }
        }

        public void Stop()
        {
            lock (this.lockObject)
            {
                if (this._monitor != null)
                {
                    this._monitor.Stop();
                    // The handler is detached after stopping, and the monitor reference is cleared
                    // so that a later Start builds a fresh monitor.
                    this._monitor.PerfCountersUpdate -= Monitor_PerfCountersUpdate;
                    this._monitor = null;
                }
            }
        }

        /// <summary>
        /// Converts the options defined in the config to a usable list of profiled performance counters
        /// that can be used on the IPerformanceCounterMonitor impl
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="machineName"></param>
        /// <param name="defaultInstanceName"></param>
        /// <param name="networkInterfaceHelper"></param>
        /// <returns></returns>
        internal static IReadOnlyList<PerfCounterToMonitor> ConvertConfiguration(
            PerfCounterMonitorConfigSection configuration, string machineName, string defaultInstanceName, INetworkInterfaceHelper networkInterfaceHelper)
        {
            var countersToMonitor = new List<PerfCounterToMonitor>();

            // A null configuration, a null counter collection or an empty one all yield an empty
            // list.
            if (configuration?.Counters?.Count > 0)
            {
                TimeSpan defaultUpdateInterval = PerfCountersAnalyticsAgent.DefaultUpdateInterval;
                // Interval precedence is: the counter's own interval, then the settings interval,
                // then DefaultUpdateInterval. For example, a counter with no interval and settings
                // of 00:00:30 is polled every 30 seconds.
                if (configuration.Settings?.UpdateInterval != null)
                {
                    defaultUpdateInterval = configuration.Settings.UpdateInterval.Value;
                }

                foreach (var counterConfig in ReadCountersConfig(configuration.Counters, networkInterfaceHelper))
                {
                    var displayName = counterConfig.DisplayName;
                    if (string.IsNullOrWhiteSpace(displayName))
                    {
                        displayName = counterConfig.Category + "\\" + counterConfig.Name;
                    }

                    // A null instance (not configured) falls back to the process's default
                    // instance. An empty instance (configured as whitespace) becomes null, meaning
                    // the counter is read with no instance name.
                    var instanceName = counterConfig.Instance;
                    if (instanceName == null)
                    {
                        instanceName = defaultInstanceName;
                    }
                    else if (instanceName.Length == 0)
                    {
                        instanceName = null;
                    }

                    countersToMonitor.Add(new PerfCounterToMonitor()
                    {
                        MachineName = machineName,
                        CategoryName = counterConfig.Category,
                        CounterName = counterConfig.Name,
                        InstanceName = instanceName,
                        DisplayName = displayName,
                        UpdateInterval = counterConfig.UpdateInterval ?? defaultUpdateInterval
                    });
                }
            }

            return countersToMonitor;
        }

        private static IEnumerable<PerfCounterConfigElement> ReadCountersConfig(
            IEnumerable<PerfCounterConfigElement> counters, 
            INetworkInterfaceHelper networkInterfaceHelper)
        {
            foreach (var counter in counters)
            {
                // A Network Interface counter with a null or blank instance is expanded into one
                // entry per Ethernet interface instance name. All other fields are copied from the
                // original, so a single config entry can produce several monitored counters, or
                // none if the helper returns no names.
                if (string.Equals(counter.Category, "Network Interface", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(counter.Instance))
                {
                    foreach (var nicInstanceName in networkInterfaceHelper.GetEthernetNetworkInterfacePerformanceCounterInstanceNames())
                    {
                        yield return new PerfCounterConfigElement
                        {
                            Category = counter.Category,
                            Name = counter.Name,
                            Instance = nicInstanceName,
                            DisplayName = counter.DisplayName,
                            UpdateInterval = counter.UpdateInterval
                        };
                    }
                }
                else
                {
                    yield return counter;
                }
            }
        }

        /// <summary>
        /// Each counter value becomes one PerfCounter/Count event carrying the display name and the
        /// value, stamped with the update timestamp. The instance is sent as null when it equals
        /// the default process instance, so only explicitly named instances appear in events.
        /// </summary>
        internal static IEnumerable<AnalyticsEvent> ConvertToEvents(DateTime timestamp, IReadOnlyList<PerfCounterValue> counterValues, string defaultInstanceName)
        {
            // Publish all counters
            return counterValues.Select(counterValue => new AnalyticsEvent(
                AnalyticsEvent.EventFeature.PerfCounter,
                AnalyticsEvent.EventGroup.Count,
                counterValue.Counter.DisplayName,
                counterValue.Counter.InstanceName == defaultInstanceName ? null : counterValue.Counter.InstanceName,
                null, null, counterValue.Value)
            {
                Time = timestamp
            });
        }

        private void Monitor_PerfCountersUpdate(object sender, PerfCountersUpdateEventArgs e)
        {
            // Runs on whatever thread the monitor raises its update event from, and forwards each
            // batch to analytics as one SendEvents call.
            var events = ConvertToEvents(e.Timestamp, e.CounterValues, this._defaultInstanceName);
            this._analytics.SendEvents(events);
        }


    }
}
