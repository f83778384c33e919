/*
 * Runs a fixed pool of long-running worker tasks that a derived class drives through RunTarget,
 * while callers push input items into a shared blocking collection with Fire or FireAll. Every
 * worker starts in the constructor, so RunTarget can run before any item arrives and has to wait
 * on Clip itself. A failing worker completes Clip, which stops further adds. Wait and Dispose
 * block on all workers, bounded by Timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GALLANIX.RALDEZO.Common.Logging;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace GALLANIX.RALDEZO.Common.Threading
{
    public abstract class AbstractConcurrencyGun<TBulletIn, TBulletOut> : IDisposable
    {
        public class RunContext
        {
            public int TaskNum { get; set; }
        }
        #region <Fields>

        private static readonly ILogger Log = LogManager.GetInstance<AbstractConcurrencyGun<TBulletIn, TBulletOut>>();

        #endregion

        #region <Properties>

        public CancellationToken CancelToken { get; protected set; }

        protected Task[] Tasks { get; set; }

        public int Concurrency { get; protected set; }

        public int Timeout { get; protected set; }

        public bool IsReadyToFire => !Clip.IsAddingCompleted;

        protected BlockingCollection<TBulletIn> Clip { get; set; }

        protected Action<TBulletOut> Target { get; set; }

        #endregion

        #region <CTors>

        /// <summary>
        /// A capacity of zero or less leaves Clip unbounded. A positive one makes Fire block once
        /// that many items are queued. With concurrency 4, the workers get TaskNum 0 to 3.
        /// </summary>
        public AbstractConcurrencyGun(Action<TBulletOut> target, int concurrency, CancellationToken cancelToken, int timeout = -1, int capacity = -1)
        {
            this.CancelToken = cancelToken;
            this.Concurrency = concurrency;
            this.Timeout = timeout;
            this.Target = target;
            this.Clip = capacity <= 0 ? new BlockingCollection<TBulletIn>() : new BlockingCollection<TBulletIn>(capacity);
            this.Tasks = new Task[concurrency];

            for (int i = 0; i < concurrency; i++)
            {
                RunContext ctx = new RunContext() { TaskNum = i };
                this.Tasks[i] = Task.Factory.StartNew(RunTargetProtected, ctx, CancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        #endregion

        #region <Methods>

        /// <summary>
        /// Rethrowing after the log lets the task end cancelled or faulted, so WaitOnTasks sees the
        /// error. Completing Clip first makes later Add calls throw instead of queueing items.
        /// </summary>
        protected void RunTargetProtected(object ctx)
        {
            try
            {
                this.RunTarget((RunContext)ctx);
            }
            catch (Exception e)
            {
                if (e is OperationCanceledException) Log.Info($"RunTarget() method exiting with OperationCancelledException");
                else
                {
                    Log.Error("Target operation threw unhandled exception:\n{0}", e.Walk());
                }

                if (!Clip.IsAddingCompleted)
                {
                    //automatically stops consumer
                    Clip.CompleteAdding();
                }
                throw;
            }
        }
        protected abstract void RunTarget(RunContext ctx);

        /// <summary>
        /// Once cancellation is requested, the item is dropped without notice. Otherwise Add blocks
        /// while a bounded Clip is full, and it throws if the token is cancelled during that wait.
        /// </summary>
        public void Fire(TBulletIn bullet)
        {
            if (this.CancelToken.IsCancellationRequested) return;
            Clip.Add(bullet, this.CancelToken);
        }

        public void Fire(IEnumerable<TBulletIn> bullets)
        {
            if (this.CancelToken.IsCancellationRequested) return;

            foreach (TBulletIn bullet in bullets)
            {
                Clip.Add(bullet, this.CancelToken);
            }
        }

        /// <summary>
        /// After queueing, this blocks until every worker has ended or Timeout has passed.
        /// </summary>
        public void FireAll(IEnumerable<TBulletIn> bullets)
        {
            Clip.AddFromEnumerable(bullets, true);
            this.Wait();
        }

        public virtual void Wait()
        {
            WaitOnTasks(Tasks);
        }

        /// <summary>
        /// With Timeout at -1 or below, this waits without limit. Otherwise WaitAll returns after
        /// Timeout milliseconds even if workers are still running. Worker failures arrive as one
        /// AggregateException and are logged, not rethrown.
        /// </summary>
        protected virtual void WaitOnTasks(Task[] tasks)
        {
            Log.Debug($"Waiting for tasks to finish...");
            try
            {
                if (Timeout < 0)
                {
                    Task.WaitAll(tasks);
                }
                else
                {
                    Task.WaitAll(tasks, Timeout);
                }
            }
            catch (AggregateException e)
            {
                foreach (Exception ex in e.Flatten().InnerExceptions)
                {
                    // Logging stops at the first cancellation found, so failures listed after it
                    // are not reported.
                    if (ex is OperationCanceledException)
                    {
                        Log.Verbose($"Threaded routine was cancelled");
                        break;
                    }

                    Log.Error("Threaded routine threw aggregated exception:\n{0}", ex.Walk());
                }
            }
            Log.Debug($"Tasks finished");
        }

        public virtual void Dispose()
        {
            if (!Clip.IsAddingCompleted)
            {
                Clip.CompleteAdding();
            }

            Wait();

            Clip.Dispose();
        }

        #endregion
    }
}
