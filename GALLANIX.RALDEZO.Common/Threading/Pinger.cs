/*
 * Calls the abstract Ping at a fixed interval from a System.Timers.Timer, passing the ping count,
 * the interval and the milliseconds since Start. Start must be called before any ping. Stop halts
 * the timer only, while Dispose also detaches the handler and stops the stopwatch.
 */
using System;
using System.Diagnostics;
using System.Timers;

namespace GALLANIX.RALDEZO.Common.Threading
{
    #region <Types>

    public struct PingArgs
    {
        public readonly long TotalElapsedMs;
        public readonly int PingIntervalMs;
        public readonly int NumPings;

        public PingArgs(long totalElapsedMs, int pingIntervalMs, int numPings)
        {
            TotalElapsedMs = totalElapsedMs;
            PingIntervalMs = pingIntervalMs;
            NumPings = numPings;
        }
    }

    #endregion

    public abstract class Pinger : IDisposable
    {
        #region <Fields>

        protected int NumPings = 0;
        protected readonly Timer PingClock = null;
        protected readonly Stopwatch LifetimeClock = null;
        public DateTime StartTime;

        #endregion

        #region <CTor>

        public Pinger(TimeSpan pingInterval)
        {
            pingInterval.ArgumentNotNull("pingInterval");

            // System.Timers.Timer rejects an interval of zero or less with ArgumentException.
            PingClock = new Timer(pingInterval.TotalMilliseconds);
            PingClock.Elapsed += Ping_Elapsed;
            LifetimeClock = new Stopwatch();
        }

        #endregion

        #region <Methods>

        public void Start()
        {
            PingClock.Start();
            LifetimeClock.Start();
            StartTime = DateTime.Now;
        }

        public void Stop()
        {
            PingClock.Stop();
        }

        /// <summary>
        /// Runs on a thread-pool thread for each tick. After Stop and a new Start, the stopwatch
        /// has kept running, so TotalElapsedMs still counts from the first Start. A 1500.7 ms
        /// interval reports 1500 after the int cast.
        /// </summary>
        private void Ping_Elapsed(object sender, ElapsedEventArgs e)
        {
            NumPings++;
            var args = new PingArgs(LifetimeClock.ElapsedMilliseconds, (int)PingClock.Interval, NumPings);
            Ping(args);
        }

        #endregion

        #region <Abstract>

        protected abstract void Ping(PingArgs args);

        #endregion

        #region <Dispose>

        public virtual void Dispose()
        {
            PingClock.Stop();
            PingClock.Elapsed -= Ping_Elapsed;
            PingClock.Dispose();
            LifetimeClock.Stop();
        }

        #endregion
    }
}
