/*
 * Logs a periodic report of the registered performance trackers. On each Ping from the Pinger base
 * class it writes a banner with the start time, the current time, the ping interval, the total
 * elapsed time and the ping count, followed by one line per tracker with its name and Print
 * output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using GALLANIX.RALDEZO.Common.Logging;
using GALLANIX.RALDEZO.Common.Threading;

namespace GALLANIX.RALDEZO.Common.Performance
{
    /// <summary>
    /// An implementation of the IPerformanceMonitor interface that uses the log to print performance info
    /// This is an example implementation, it's up to the client code to build and register
    /// 
    /// Note: Make sure LogManager.Initialize()/IContainer.GetInstance is called before creation of these
    /// </summary>
    public class LoggingPerformanceMonitor : Pinger, IPerformanceMonitor
    {
        private static readonly ILogger Log = LogManager.GetInstance<LoggingPerformanceMonitor>();

        public IList<IPerformanceTracker> PerformanceTrackers { get; private set; }

        public LoggingPerformanceMonitor(TimeSpan pingInterval) : base(pingInterval)
        {
            PerformanceTrackers = new List<IPerformanceTracker>();
        }

        /// <summary>
        /// Appends to the existing tracker list rather than replacing it, so calling this twice
        /// with the same trackers lists them twice.
        /// </summary>
        public void SetPerformanceTrackers(IEnumerable<IPerformanceTracker> trackers)
        {
            foreach (var trackerList in trackers)
            {
                PerformanceTrackers.Add(trackerList);
            }
        }

        [ExcludeFromCodeCoverage]
        protected override void Ping(PingArgs args)
        {
            // Any exception from building the report, including one thrown by a tracker's Print,
            // is logged as an error instead of propagating out of the ping.
            try 
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(
                    "*******************************************  BEGIN PERF MONITOR *******************************************\n");
                sb.AppendFormat("StartTime: {0}\n", StartTime);
                sb.AppendFormat("CurrentTime: {0}\n", DateTime.Now);
                sb.AppendFormat("PingInterval (ms): {0}\n", args.PingIntervalMs);
                sb.AppendFormat("TotalElapsed (ms): {0}\n", args.TotalElapsedMs);
                sb.AppendFormat("TotalNumPings: {0}\n", args.NumPings);

                string format = "{0}: {1}\n";
                foreach (IPerformanceTracker tracker in PerformanceTrackers)
                {
                    sb.AppendFormat(format, tracker.Name, tracker.Print());
                }
                sb.Append("********************************************  END PERF MONITOR ********************************************\n");

                // The whole report is emitted as a single Info entry, so its lines stay together
                // in the log.
                Log.Info("PING!\n{0}", sb.ToString());
            }
            catch (Exception ex)
            {
                Log.Error("Ping method threw unhandled exception:\n{0}", ex.Walk());
            }
        }
    }
}
