// Stand-in of the task schedulers of ParallelExtensionsExtras (System.Threading.Tasks.Schedulers,
// not served): the schedulers that GALLANIX.RALDEZO.Common's AsyncEnumeration and PriorityAsyncEnumeration construct,
// each a small working TaskScheduler with the constructor they call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Threading.Tasks.Schedulers
{
    /// <summary>
    /// Runs each task at once on the thread that queues it.
    /// </summary>
    public sealed class CurrentThreadTaskScheduler : TaskScheduler
    {
        public override int MaximumConcurrencyLevel => 1;

        protected override void QueueTask(Task task) => TryExecuteTask(task);

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => TryExecuteTask(task);

        protected override IEnumerable<Task> GetScheduledTasks() => Enumerable.Empty<Task>();
    }

    /// <summary>
    /// Runs each task on a thread of its own.
    /// </summary>
    public sealed class ThreadPerTaskScheduler : TaskScheduler
    {
        protected override void QueueTask(Task task) => new Thread(() => TryExecuteTask(task)) { IsBackground = true }.Start();

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => TryExecuteTask(task);

        protected override IEnumerable<Task> GetScheduledTasks() => Enumerable.Empty<Task>();
    }

    /// <summary>
    /// Runs tasks on the thread pool, for work that mostly waits on I/O.
    /// </summary>
    public sealed class IOTaskScheduler : TaskScheduler
    {
        protected override void QueueTask(Task task) => ThreadPool.UnsafeQueueUserWorkItem(_ => TryExecuteTask(task), null);

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => TryExecuteTask(task);

        protected override IEnumerable<Task> GetScheduledTasks() => Enumerable.Empty<Task>();
    }

    /// <summary>
    /// Runs tasks on the thread pool with at most the given number running at once, in queue order.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
        private readonly int _maxDegreeOfParallelism;
        private int _running;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
        {
            if (maxDegreeOfParallelism < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
            }

            _maxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public sealed override int MaximumConcurrencyLevel => _maxDegreeOfParallelism;

        protected sealed override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                if (_running < _maxDegreeOfParallelism)
                {
                    _running++;
                    ThreadPool.UnsafeQueueUserWorkItem(_ => Drain(), null);
                }
            }
        }

        private void Drain()
        {
            while (true)
            {
                Task next;
                lock (_tasks)
                {
                    if (_tasks.Count == 0)
                    {
                        _running--;
                        return;
                    }

                    next = _tasks.First.Value;
                    _tasks.RemoveFirst();
                }

                TryExecuteTask(next);
            }
        }

        protected sealed override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (taskWasPreviouslyQueued && !TryDequeue(task))
            {
                return false;
            }

            return TryExecuteTask(task);
        }

        protected sealed override bool TryDequeue(Task task)
        {
            lock (_tasks)
            {
                return _tasks.Remove(task);
            }
        }

        protected sealed override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_tasks)
            {
                return _tasks.ToArray();
            }
        }
    }

    /// <summary>
    /// Runs tasks one at a time in the order they were queued.
    /// </summary>
    public sealed class OrderedTaskScheduler : LimitedConcurrencyLevelTaskScheduler
    {
        public OrderedTaskScheduler() : base(1)
        {
        }
    }

    /// <summary>
    /// Runs tasks on the thread pool from a queue, in the order they were queued.
    /// </summary>
    public sealed class ReprioritizableTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();

        protected override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
            }

            ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                Task next;
                lock (_tasks)
                {
                    next = _tasks.First.Value;
                    _tasks.RemoveFirst();
                }

                TryExecuteTask(next);
            }, null);
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => !taskWasPreviouslyQueued && TryExecuteTask(task);

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_tasks)
            {
                return _tasks.ToArray();
            }
        }
    }

    /// <summary>
    /// Runs tasks on a fixed set of threads of its own; the base of the schedulers below.
    /// </summary>
    public abstract class DedicatedThreadsTaskScheduler : TaskScheduler
    {
        private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
        private readonly Thread[] _threads;

        protected DedicatedThreadsTaskScheduler(int numberOfThreads, ApartmentState apartment)
        {
            if (numberOfThreads < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfThreads));
            }

            _threads = Enumerable.Range(0, numberOfThreads).Select(i =>
            {
                var thread = new Thread(() =>
                {
                    foreach (var task in _tasks.GetConsumingEnumerable())
                    {
                        TryExecuteTask(task);
                    }
                }) { IsBackground = true };
                thread.TrySetApartmentState(apartment);
                thread.Start();
                return thread;
            }).ToArray();
        }

        public override int MaximumConcurrencyLevel => _threads.Length;

        protected override void QueueTask(Task task) => _tasks.Add(task);

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => _threads.Contains(Thread.CurrentThread) && TryExecuteTask(task);

        protected override IEnumerable<Task> GetScheduledTasks() => _tasks.ToArray();
    }

    /// <summary>
    /// Runs tasks on the given number of single-threaded apartment threads.
    /// </summary>
    public sealed class StaTaskScheduler : DedicatedThreadsTaskScheduler
    {
        public StaTaskScheduler(int numberOfThreads) : base(numberOfThreads, ApartmentState.STA)
        {
        }
    }

    /// <summary>
    /// Runs tasks on the given number of worker threads that take work from one shared queue.
    /// </summary>
    public sealed class WorkStealingTaskScheduler : DedicatedThreadsTaskScheduler
    {
        public WorkStealingTaskScheduler(int concurrencyLevel) : base(concurrencyLevel, ApartmentState.MTA)
        {
        }
    }

    /// <summary>
    /// Runs tasks on numAvailableThreads threads of its own, for work that mostly waits on I/O.
    /// </summary>
    public sealed class IOCompletionPortTaskScheduler : DedicatedThreadsTaskScheduler
    {
        public IOCompletionPortTaskScheduler(int maxConcurrencyLevel, int numAvailableThreads) : base(numAvailableThreads, ApartmentState.MTA)
        {
        }
    }

    /// <summary>
    /// Hands out prioritized queues (ActivateNewQueue); their tasks run on the target scheduler,
    /// at most maxConcurrencyLevel at once, always taking from the lowest priority number first.
    /// </summary>
    public sealed class QueuedTaskScheduler : TaskScheduler
    {
        private readonly TaskScheduler _target;
        private readonly int _maxConcurrencyLevel;
        private readonly List<Queue> _queues = new List<Queue>();
        private readonly Queue _defaultQueue;
        private int _running;

        public QueuedTaskScheduler(TaskScheduler targetScheduler, int maxConcurrencyLevel)
        {
            _target = targetScheduler ?? Default;
            _maxConcurrencyLevel = maxConcurrencyLevel > 0 ? maxConcurrencyLevel : _target.MaximumConcurrencyLevel;
            _defaultQueue = new Queue(this, 0);
            _queues.Add(_defaultQueue);
        }

        public override int MaximumConcurrencyLevel => _maxConcurrencyLevel;

        public TaskScheduler ActivateNewQueue(int priority)
        {
            var queue = new Queue(this, priority);
            lock (_queues)
            {
                // Stable: queues of equal priority keep their activation order.
                var index = _queues.FindLastIndex(q => q.Priority <= priority) + 1;
                _queues.Insert(index, queue);
            }

            return queue;
        }

        protected override void QueueTask(Task task) => _defaultQueue.Enqueue(task);

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => !taskWasPreviouslyQueued && TryExecuteTask(task);

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_queues)
            {
                return _queues.SelectMany(q => q.Tasks.ToArray()).ToArray();
            }
        }

        private void Notify()
        {
            lock (_queues)
            {
                if (_running >= _maxConcurrencyLevel)
                {
                    return;
                }

                _running++;
            }

            Task.Factory.StartNew(Drain, CancellationToken.None, TaskCreationOptions.None, _target);
        }

        private void Drain()
        {
            while (true)
            {
                Queue queue;
                Task next;
                lock (_queues)
                {
                    queue = _queues.FirstOrDefault(q => q.Tasks.Count > 0);
                    if (queue == null)
                    {
                        _running--;
                        return;
                    }

                    next = queue.Tasks.Dequeue();
                }

                queue.Execute(next);
            }
        }

        private sealed class Queue : TaskScheduler
        {
            private readonly QueuedTaskScheduler _owner;

            public Queue(QueuedTaskScheduler owner, int priority)
            {
                _owner = owner;
                Priority = priority;
            }

            public int Priority { get; }

            public Queue<Task> Tasks { get; } = new Queue<Task>();

            public override int MaximumConcurrencyLevel => _owner.MaximumConcurrencyLevel;

            public void Enqueue(Task task)
            {
                lock (_owner._queues)
                {
                    Tasks.Enqueue(task);
                }

                _owner.Notify();
            }

            public void Execute(Task task) => TryExecuteTask(task);

            protected override void QueueTask(Task task) => Enqueue(task);

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => !taskWasPreviouslyQueued && TryExecuteTask(task);

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                lock (_owner._queues)
                {
                    return Tasks.ToArray();
                }
            }
        }
    }
}
