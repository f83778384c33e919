/*
 * Turns each ping from the Pinger base into a Heartbeat and pushes it to subscribed observers.
 * Ping sends OnNext to each active subscription, timing every call with one shared stopwatch.
 * Subscriber exceptions do not stop the loop; the first one is rethrown afterwards, so the outer
 * catch sends it to OnError on all active subscriptions. Dispose sends OnCompleted before the base
 * disposes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using GALLANIX.RALDEZO.Common.Logging;
using GALLANIX.RALDEZO.Common.Threading;

namespace GALLANIX.RALDEZO.Common.Observable
{
    public class ObservableHeart : Pinger, IObservable<Heartbeat>
    {
        /// <summary>
        /// Subscribe only adds here; whether a subscription still receives calls is read from
        /// IsActive at each ping.
        /// </summary>
        private BlockingCollection<Subscription<Heartbeat>> _subscriptions = new BlockingCollection<Subscription<Heartbeat>>();

        private List<double> _multiples = new List<double>();

        private static readonly ILogger Log = LogManager.GetInstance<ObservableHeart>();

        /// <summary>
        /// Shared across subscribers, so it must be reset after every OnNext, including one that
        /// throws.
        /// </summary>
        private Stopwatch _mSw = new Stopwatch();

        public ObservableHeart(TimeSpan baseInterval) 
            : base(baseInterval)
        {
        }

        public IDisposable Subscribe(IObserver<Heartbeat> observer)
        {
            var sub = new Subscription<Heartbeat>(observer);

            _subscriptions.Add(sub);
            return sub;
        }

        protected override void Ping(PingArgs args)
        {
            try
            {
                var heartbeat = new Heartbeat(args);
                Exception error = null;
                
                foreach (var sub in _subscriptions)
                {
                    try
                    {
                    if (sub.IsActive)
                    {
                        IHeartbeatObserver hbObserver;

                        // Observers that are not IHeartbeatObserver, or whose multiple is zero or
                        // less, get every ping; others only every Nth. Example: interval 1000,
                        // multiple 3: ping 6 gives 6000 % 3000 = 0 (sent), ping 7 gives 1000
                        // (skipped).
                        if (sub.Subscriber.TryCast(out hbObserver) == false || (hbObserver.HeartbeatMultiple <= 0 || ((args.NumPings * args.PingIntervalMs) % (args.PingIntervalMs * hbObserver.HeartbeatMultiple) == 0)))
                        {
                            //Execute OnNext()
                            _mSw.Start();
                            sub.Subscriber.OnNext(heartbeat);
                            _mSw.Stop();

                            if (_mSw.Elapsed.TotalSeconds > 10)
                            {
                                Log.Info(sub.Subscriber.ToString().Substring(30) + " plugin took {0} for its OnNext() operation to complete", _mSw.Elapsed);
                            }

                            _mSw.Reset();
                        }
                    }
                    }
                    catch (Exception subEx)
                    {
                        // Stop was skipped when OnNext threw; Reset stops and zeroes the stopwatch
                        // for the next subscriber.
                        _mSw.Reset();
                        // Only the first failure is kept; later subscribers are still notified.
                        if (error == null)
                        {
                            error = subEx;
                        }
                    }
                }

                if (error != null)
                {
                    // Rethrows with the original stack trace preserved.
                    ExceptionDispatchInfo.Capture(error).Throw();
                }
            }
            catch (Exception ex)
            {
                if (_mSw.IsRunning)
                {
                    _mSw.Stop();
                    _mSw.Reset();
                }

                // Every active subscriber gets OnError, including those whose OnNext succeeded.
                foreach (var sub in _subscriptions)
                {
                    if (sub.IsActive)
                    {
                        sub.Subscriber.OnError(ex);
                    }
                }
            }
        }

        public override void Dispose()
        {
            foreach (var sub in _subscriptions)
            {
                if (sub.IsActive)
                {
                    sub.Subscriber.OnCompleted();
                }
            }

            base.Dispose();
        }

    }
}
