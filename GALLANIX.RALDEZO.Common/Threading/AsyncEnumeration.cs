/*
 * Runs work in parallel under one ParallelOptions, built from a concurrency limit, a cancellation
 * token and a scheduler chosen from the System.Threading.Tasks.Schedulers types. Items come from a
 * sequence, from an enumerator that each worker pulls on demand, or as groups that each get their
 * own priority queue. Every call checks the token before running the caller's operation.
 * Parallel.ForEach also stops on that token, ending with OperationCanceledException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;

namespace GALLANIX.RALDEZO.Common.Threading
{
    public class AsyncEnumeration
    {

        #region <Constants>

        public const int DefaultMaxConcurrency = 10;

        #endregion

        #region <Types>

        /// <summary>
        /// Four members make the constructor throw NotImplementedException:
        /// ConcurrentExclusiveInterleave, QueuedTaskScheduler, RoundRobinTaskScheduler and
        /// SynchronizationContextTaskScheduler.
        /// </summary>
        public enum SchedulerType
        {
            DefaultTaskScheduler,
            ConcurrentExclusiveInterleave,
            CurrentThreadTaskScheduler,
            IOCompletionPortTaskScheduler,
            IOTaskScheduler,
            LimitedConcurrencyLevelTaskScheduler,
            OrderedTaskScheduler,
            QueuedTaskScheduler,
            ReprioritizableTaskScheduler,
            RoundRobinTaskScheduler,
            StaTaskScheduler,
            SynchronizationContextTaskScheduler,
            ThreadPerTaskScheduler,
            WorkStealingTaskScheduler
        }

        #endregion

        #region <Fields>

        protected ParallelOptions Options = new ParallelOptions();

        #endregion

        #region <CTors>

        public AsyncEnumeration()
            : this(DefaultMaxConcurrency, SchedulerType.DefaultTaskScheduler)
        {
        }
        public AsyncEnumeration(int concurrency)
            : this(concurrency, SchedulerType.DefaultTaskScheduler)
        {
        }
        public AsyncEnumeration(SchedulerType scheduler)
            : this(DefaultMaxConcurrency, scheduler)
        {
        }
        public AsyncEnumeration(int concurrency, SchedulerType scheduler)
            : this(concurrency, scheduler, CancellationToken.None)
        {
        }
        public AsyncEnumeration(int concurrency, SchedulerType scheduler, CancellationToken cancelToken)
        {
            // To ParallelOptions, -1 means no limit. A value of 0 passes this check, but the
            // MaxDegreeOfParallelism setter throws ArgumentOutOfRangeException for it. The value
            // is passed unchanged to the schedulers below that take a count, including -1.
            if (concurrency < -1)
            {
                throw new ArgumentOutOfRangeException("concurrency");
            }

            Options.MaxDegreeOfParallelism = concurrency;
            Options.CancellationToken = cancelToken;
            switch (scheduler)
            {
                case SchedulerType.ConcurrentExclusiveInterleave:
                    {
                        throw new NotImplementedException();
                    }
                case SchedulerType.CurrentThreadTaskScheduler:
                    {
                        Options.TaskScheduler = new CurrentThreadTaskScheduler();
                        break;
                    }
                case SchedulerType.IOCompletionPortTaskScheduler:
                    {
                        Options.TaskScheduler = new IOCompletionPortTaskScheduler(concurrency, concurrency);
                        break;
                    }
                case SchedulerType.IOTaskScheduler:
                    {
                        Options.TaskScheduler = new IOTaskScheduler();
                        break;
                    }
                case SchedulerType.LimitedConcurrencyLevelTaskScheduler:
                    {
                        Options.TaskScheduler = new LimitedConcurrencyLevelTaskScheduler(concurrency);
                        break;
                    }
                case SchedulerType.OrderedTaskScheduler:
                    {
                        Options.TaskScheduler = new OrderedTaskScheduler();
                        break;
                    }
                case SchedulerType.QueuedTaskScheduler:
                    {
                        throw new NotImplementedException("Initiating QueuedTaskScheduler with no pre-existing underlying scheduler of a different type seems to cause strange behavior");
                    }
                case SchedulerType.ReprioritizableTaskScheduler:
                    {
                        Options.TaskScheduler = new ReprioritizableTaskScheduler();
                        break;
                    }
                case SchedulerType.RoundRobinTaskScheduler:
                    {
                        throw new NotImplementedException();
                    }
                case SchedulerType.StaTaskScheduler:
                    {
                        Options.TaskScheduler = new StaTaskScheduler(concurrency);
                        break;
                    }
                case SchedulerType.SynchronizationContextTaskScheduler:
                    {
                        throw new NotImplementedException();
                    }
                case SchedulerType.ThreadPerTaskScheduler:
                    {
                        Options.TaskScheduler = new ThreadPerTaskScheduler();
                        break;
                    }
                case SchedulerType.WorkStealingTaskScheduler:
                    {
                        Options.TaskScheduler = new WorkStealingTaskScheduler(concurrency);
                        break;
                    }
                // DefaultTaskScheduler and any undefined value fall through here, leaving
                // Options.TaskScheduler at TaskScheduler.Default.
                default:
                    {
                        break;
                    }
            }
        }

        #endregion

        #region <Methods>


        /// <summary>
        /// Blocks until all items are processed. An exception from operation stops the loop and
        /// surfaces as an AggregateException. A cancelled token surfaces as
        /// OperationCanceledException from Parallel.ForEach.
        /// </summary>
        public void ForEach<TArg>(IEnumerable<TArg> items, Action<TArg> operation)
        {
            Parallel.ForEach
            (
                items,
                this.Options,
                (TArg arg, ParallelLoopState loopState) => RunHaltableOperation(operation, arg, loopState)
            );
        }

        /// <summary>
        /// Lets workers pull items one at a time from a shared enumerator instead of partitioning a
        /// known sequence. The endless partitioner only sets the pace: each loop body asks
        /// itemEnumerator for the next item, and the first failed TryMoveNext stops the loop.
        /// Several bodies call TryMoveNext at once, so itemEnumerator has to tolerate concurrent
        /// calls.
        /// </summary>
        public void ForEach<TArg>(IAtomicEnumerator<TArg> itemEnumerator, Action<TArg> operation)
        {
            Parallel.ForEach
            (
                new InfinitePartitioner(),
                this.Options,
                (bool ignored, ParallelLoopState loopState) =>
                {
                    TArg item;
                    if (itemEnumerator.TryMoveNext(out item))
                    {
                        RunHaltableOperation(operation, item, loopState);
                    }
                    else
                    {
                        // Stop stops new iterations from starting, while iterations already
                        // running finish.
                        loopState.Stop();
                    }
                }
            );
        }

        /// <summary>
        /// Starts one long-running task per group and blocks until all of them finish. Group n is
        /// placed on a new queue of the QueuedTaskScheduler with priority n, and that scheduler
        /// takes work from lower priority numbers first. With three groups, the first group's
        /// queued work runs ahead of the second's and third's. The operation receives its group's
        /// scheduler, so tasks it starts itself stay on the same priority queue.
        /// </summary>
        public void RunWithDecreasingPriority<TArg>(IEnumerable<IEnumerable<TArg>> items, Action<IEnumerable<TArg>, TaskScheduler> operation)
        {
            var queuedScheduler = new QueuedTaskScheduler(this.Options.TaskScheduler, this.Options.MaxDegreeOfParallelism);
            var tasks = new List<Task>();

            int i = 0;
            foreach (var itemGroup in items)
            {
                // The post-increment gives the first group priority 0, the next 1, and so on.
                var priority = i++;
                var itemsClone = itemGroup;
                var priorityScheduler = queuedScheduler.ActivateNewQueue(priority);

                tasks.Add(
                    Task.Factory.StartNew
                    (
                        () => operation(itemsClone, priorityScheduler),
                        this.Options.CancellationToken,
                        TaskCreationOptions.LongRunning,
                        priorityScheduler
                    )
                );
            }

            // A faulted or cancelled group task makes WaitAll throw AggregateException once all
            // tasks have ended.
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// This is checked per item, so an item started after cancellation throws before the
        /// operation runs.
        /// </summary>
        protected void RunHaltableOperation<TArg>(Action<TArg> operation, TArg opArg, ParallelLoopState loopState)
        {
            Options.CancellationToken.ThrowIfCancellationRequested();
            operation(opArg);
        }

        #endregion


        #region <Refactor>

        /// <summary>
        /// Feeds Parallel.ForEach a sequence that never ends, so the loop body calling Stop decides
        /// the number of iterations, not the source. SupportsDynamicPartitions is true, so
        /// Parallel.ForEach uses GetDynamicPartitions and can add workers as it chooses. Every
        /// value is false and is ignored.
        /// </summary>
        protected class InfinitePartitioner : Partitioner<bool>
        {
            #region <Public Methods>

            public override bool SupportsDynamicPartitions
            {
                get { return true; }
            }

            /// <summary>
            /// Each of the partitionCount enumerators is a separate endless sequence. Fewer than
            /// one partition throws.
            /// </summary>
            public override IList<IEnumerator<bool>> GetPartitions(int partitionCount)
            {
                if (partitionCount < 1)
                {
                    throw new ArgumentOutOfRangeException("partitionCount");
                }

                var result = new IEnumerator<bool>[partitionCount];
                for (var i = 0; i < partitionCount; i++)
                {
                    result[i] = GetEnumerable().GetEnumerator();
                }
                return result;
            }

            public override IEnumerable<bool> GetDynamicPartitions()
            {
                return GetEnumerable();
            }

            #endregion

            #region <Private Methods>

            private static IEnumerable<bool> GetEnumerable()
            {
                while (true)
                {
                    yield return false;
                }
            }

            #endregion
        }

        #endregion
    }
}
