/*
 * Runs Parallel.ForEach loops at a chosen priority level. The constructor wraps the base options'
 * scheduler in a single QueuedTaskScheduler and gives each priority its own queue from
 * ActivateNewQueue. Every queue shares the base parallelism limit and the given cancel token.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using System.Threading.Tasks.Schedulers;
using System.Threading;

using GALLANIX.RALDEZO.Common.Logging;

namespace GALLANIX.RALDEZO.Common.Threading {
  public class PriorityAsyncEnumeration : AsyncEnumeration {

    protected ParallelOptions[] PriorityOptions;

    public PriorityAsyncEnumeration(int numPriorities, int concurrency, SchedulerType baseSchedulerType, CancellationToken cancelToken)
      : base(concurrency, baseSchedulerType) {

      // A single scheduler serves every queue, so the parallelism limit applies to all priorities
      // together rather than to each one.
      var queuedPriorityTaskScheduler = new QueuedTaskScheduler(this.Options.TaskScheduler, this.Options.MaxDegreeOfParallelism);

      PriorityOptions = new ParallelOptions[numPriorities];
      for(int priority = 0; priority < numPriorities; priority++) {
        var options = new ParallelOptions()
        {
          MaxDegreeOfParallelism = this.Options.MaxDegreeOfParallelism,
          TaskScheduler = queuedPriorityTaskScheduler.ActivateNewQueue(priority),
          CancellationToken = cancelToken
        };

        PriorityOptions[priority] = options;
      }
    }

    /// <summary>
    /// Because this is declared new, calls made through a base-typed reference reach the base
    /// ForEach, not this one.
    /// </summary>
    public new void ForEach<TArg>(int priority, IEnumerable<TArg> items, Action<TArg> operation) {
      // The priority must be below numPriorities; for example, 3 priorities accept 0 to 2. A
      // negative value passes this check and fails at the array lookup.
      if(priority > this.PriorityOptions.Length - 1) {
        throw new ArgumentException("priority argument out of range");
      }
      
      Parallel.ForEach(items, PriorityOptions[priority], (arg, loopState) => {
        this.RunHaltableOperation(operation, arg, loopState);
      });
    }

    private static readonly ILogger Log = LogManager.GetInstance(typeof(GALLANIX.RALDEZO.Common.Threading.PriorityAsyncEnumeration).Assembly.GetName().Name, typeof(GALLANIX.RALDEZO.Common.Threading.PriorityAsyncEnumeration).Name);
    
  }
}
