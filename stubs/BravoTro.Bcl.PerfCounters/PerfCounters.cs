// Stand-in of the maker's performance-counter library BravoTro.Bcl.PerfCounters (not served): the
// types and the Ninject module that GALLANIX.RALDEZO.Common's PerfCountersAnalyticsAgent and ServiceController name,
// written on System.Diagnostics. The monitor reads the configured counters on a timer per update
// interval and reports their values; the resolver finds this process's "Process" instance name;
// the helper lists the Ethernet adapters under their performance-counter instance names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using BravoTro.Bcl.PerfCounters.Utils;
using Ninject.Extensions.Conventions;

namespace BravoTro.Bcl.PerfCounters
{
    public class PerfCounterToMonitor
    {
        public string MachineName { get; set; }
        public string CategoryName { get; set; }
        public string CounterName { get; set; }
        public string InstanceName { get; set; }
        public string DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
    }

    public class PerfCounterValue
    {
        public PerfCounterValue(PerfCounterToMonitor counter, double value)
        {
            Counter = counter;
            Value = value;
        }

        public PerfCounterToMonitor Counter { get; }
        public double Value { get; }
    }

    public class PerfCountersUpdateEventArgs : EventArgs
    {
        public PerfCountersUpdateEventArgs(DateTime timestamp, IReadOnlyList<PerfCounterValue> counterValues)
        {
            Timestamp = timestamp;
            CounterValues = counterValues;
        }

        public DateTime Timestamp { get; }
        public IReadOnlyList<PerfCounterValue> CounterValues { get; }
    }

    public interface IPerformanceCounterMonitor
    {
        bool IsRunning { get; }

        /// <summary>
        /// Raised once per update interval with the values of the counters read at that interval.
        /// </summary>
        event EventHandler<PerfCountersUpdateEventArgs> PerfCountersUpdate;

        void Start(IReadOnlyList<PerfCounterToMonitor> counters);

        void Stop();
    }

    public interface IPerformanceCounterInstanceNameResolver
    {
        /// <summary>
        /// The instance name under which the process shows in the "Process" category.
        /// </summary>
        string Resolve(string machineName, int processId);
    }

    internal class PerformanceCounterMonitor : IPerformanceCounterMonitor
    {
        private readonly object _lock = new object();
        private readonly List<Timer> _timers = new List<Timer>();
        private readonly Dictionary<PerfCounterToMonitor, PerformanceCounter> _counters = new Dictionary<PerfCounterToMonitor, PerformanceCounter>();

        public event EventHandler<PerfCountersUpdateEventArgs> PerfCountersUpdate;

        public bool IsRunning { get; private set; }

        public void Start(IReadOnlyList<PerfCounterToMonitor> counters)
        {
            lock (_lock)
            {
                if (IsRunning)
                {
                    throw new InvalidOperationException("The monitor is already running.");
                }

                IsRunning = true;
                foreach (var group in counters.GroupBy(c => c.UpdateInterval))
                {
                    var groupCounters = group.ToList();
                    // The first reading of a rate counter is always 0, so it is taken at start and
                    // the first report comes one interval later.
                    Read(groupCounters);
                    _timers.Add(new Timer(_ => Report(groupCounters), null, group.Key, group.Key));
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timers.ForEach(t => t.Dispose());
                _timers.Clear();
                foreach (var counter in _counters.Values.Where(c => c != null))
                {
                    counter.Dispose();
                }

                _counters.Clear();
                IsRunning = false;
            }
        }

        private void Report(List<PerfCounterToMonitor> counters)
        {
            IReadOnlyList<PerfCounterValue> values;
            lock (_lock)
            {
                if (!IsRunning)
                {
                    return;
                }

                values = Read(counters);
            }

            PerfCountersUpdate?.Invoke(this, new PerfCountersUpdateEventArgs(DateTime.UtcNow, values));
        }

        /// <summary>
        /// A counter that does not exist on this machine is left out of every report.
        /// </summary>
        private IReadOnlyList<PerfCounterValue> Read(List<PerfCounterToMonitor> counters)
        {
            var values = new List<PerfCounterValue>();
            foreach (var counter in counters)
            {
                try
                {
                    PerformanceCounter performanceCounter;
                    if (!_counters.TryGetValue(counter, out performanceCounter))
                    {
                        performanceCounter = new PerformanceCounter(counter.CategoryName, counter.CounterName, counter.InstanceName ?? string.Empty, counter.MachineName ?? ".");
                        _counters[counter] = performanceCounter;
                    }

                    if (performanceCounter != null)
                    {
                        values.Add(new PerfCounterValue(counter, performanceCounter.NextValue()));
                    }
                }
                catch (Exception)
                {
                    _counters[counter] = null;
                }
            }

            return values;
        }
    }

    internal class PerformanceCounterInstanceNameResolver : IPerformanceCounterInstanceNameResolver
    {
        public string Resolve(string machineName, int processId)
        {
            var processName = Process.GetProcessById(processId, machineName).ProcessName;
            try
            {
                // Several processes of one name show as name, name#1, name#2 ...
                foreach (var instance in new PerformanceCounterCategory("Process", machineName).GetInstanceNames()
                    .Where(n => n == processName || n.StartsWith(processName + "#", StringComparison.Ordinal)))
                {
                    using (var id = new PerformanceCounter("Process", "ID Process", instance, machineName))
                    {
                        if (id.RawValue == processId)
                        {
                            return instance;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The "Process" category cannot be read here: the process name is the instance
                // name of a single process of that name.
            }

            return processName;
        }
    }

    /// <summary>
    /// Binds the library's classes to their interfaces.
    /// </summary>
    public class NinjectModule : Ninject.Modules.NinjectModule
    {
        public override void Load()
        {
            Kernel.Bind(x => x.FromThisAssembly().IncludingNonePublicTypes().SelectAllClasses().BindDefaultInterfaces());
        }
    }
}

namespace BravoTro.Bcl.PerfCounters.Utils
{
    public interface INetworkInterfaceHelper
    {
        /// <summary>
        /// The "Network Interface" instance names of the Ethernet adapters that are up.
        /// </summary>
        IEnumerable<string> GetEthernetNetworkInterfacePerformanceCounterInstanceNames();
    }

    internal class NetworkInterfaceHelper : INetworkInterfaceHelper
    {
        public IEnumerable<string> GetEthernetNetworkInterfacePerformanceCounterInstanceNames()
        {
            // Performance counters name an adapter by its description, with the characters that
            // instance names cannot hold replaced.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet && n.OperationalStatus == OperationalStatus.Up)
                .Select(n => n.Description.Replace('(', '[').Replace(')', ']').Replace('#', '_').Replace('/', '_').Replace('\\', '_'))
                .ToList();
        }
    }
}
