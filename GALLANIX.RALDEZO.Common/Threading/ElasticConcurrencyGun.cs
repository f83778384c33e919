using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using GALLANIX.RALDEZO.Common.Logging;

namespace GALLANIX.RALDEZO.Common.Threading {
  /// <summary>
  /// Threaded consumer of a BlockingTaskCollection implemented with a representative Bullet/Target metaphor.  A bullet
  /// is "fired" at a target for processing.
  /// </summary>
  /// <typeparam name="TBullet">
  /// The Target operation type.
  /// </typeparam>
  public class ElasticConcurrencyGun<TBullet> : AbstractConcurrencyGun<TBullet, TBullet> {

    /// <summary>
    /// Tasks started by AdjustConcurrency are never removed from this bag. Finished ones are
    /// excluded by status when counting.
    /// </summary>
    protected ConcurrentBag<Task> OverflowTasks { get; set; }
    private readonly object _adjustmentLock = new object();
    private readonly System.Collections.Generic.HashSet<int> _taskNumsInUse = new System.Collections.Generic.HashSet<int>();

    public ElasticConcurrencyGun(Action<TBullet> target, int concurrency, CancellationToken cancelToken, int timeout = -1, int capacity = -1)
      : base(target, concurrency, cancelToken, timeout, capacity) {

      OverflowTasks = new ConcurrentBag<Task>();

      // The base constructor has started workers 0..concurrency-1 already, so their numbers are
      // taken before any of them reaches RunTarget.
      lock(_adjustmentLock) {
        for(int i = 0; i < concurrency; i++) {
          _taskNumsInUse.Add(i);
        }
      }
    }

    public bool IsStillFireable {
      get {
        // If this is true we can't add any more jobs to our BlockingCollection and so
        // new overflow tasks will not effect our operation.
        return !Clip.IsCompleted;
      }
    }

    /// <summary>
    /// A task counts as active until it reaches a final state, including while it waits to be
    /// scheduled.
    /// </summary>
    protected int NumActiveOverflowTasks {
      get {
        return OverflowTasks.Where(task =>
          task.Status != TaskStatus.Canceled &&
          task.Status != TaskStatus.Faulted &&
          task.Status != TaskStatus.RanToCompletion).Count();
      }
    }
    protected int NumActiveBaseTasks {
      get {
        return Tasks.Where(task =>
          task.Status != TaskStatus.Canceled &&
          task.Status != TaskStatus.Faulted &&
          task.Status != TaskStatus.RanToCompletion).Count();
      }
    }
    public int NumActiveTasks {
      get {
        return NumActiveBaseTasks + NumActiveOverflowTasks;
      }
    }

    // If the current count of tasks is greater than the adjusted concurrency after the Target method runs,
    // just return out of the consumer thread, without pulling the next value.
    protected override void RunTarget(AbstractConcurrencyGun<TBullet,TBullet>.RunContext ctx) {

      foreach(var shot in Clip.GetConsumingEnumerable(CancelToken)) {
        try {
          Target.Invoke(shot);
        }
        catch(OperationCanceledException) {
          throw;
        }
        catch(Exception ex) {
          Log.Error("Target operation threw unhandled exception:\n{0}", ex.Walk());
        }

        // Let the timing of the assignment of Concurrency and the 
        // calls to Reset be somewhat controlled near it's usage.  Not exactly sure it's possible for
        // these two instructions to attempt stomping on each other, but just to be safe.
        lock(_adjustmentLock) {
          // TaskNum is zero-based. For example, lowering Concurrency from 5 to 3 makes tasks 3 and
          // 4 return after their current shot. A task blocked on an empty clip stays alive until a
          // shot arrives.
          if(ctx.TaskNum + 1 > Concurrency) {
            // This original Target operation has come to completion, and we're currently
            // a Task above the requested Concurrency, so let's shut this task down.
            _taskNumsInUse.Remove(ctx.TaskNum);
            return;
          }
        }
      }
    }

    /// <summary>
    /// Need to wait for these tasks as well, or a race condition at shutdown causes an exception:
    ///   "System.InvalidOperationException: There are currently no mutual exclusive locks held." inside BlockingCollection
    /// </summary>
    public override void Wait() {
      base.Wait();

      // This is a snapshot. Overflow tasks started after it are not waited for.
      var tasks = OverflowTasks.ToArray();
      WaitOnTasks(tasks);
    }

    /// <summary>
    /// Raise or lower the number of tasks consuming the gun's BlockingCollection.
    /// </summary>
    public void AdjustConcurrency(int newConcurrency) {
      Guard.ArgumentNotZeroOrNegativeValue(newConcurrency, "newConcurrency");

      // There is nothing to do here if we no longer have "Fireable" BlockingCollection. This happens sort of at shutdown.
      if(!IsStillFireable) {
        Log.Info("BlockingCollection no longer accepting additions. Waiting for tasks to finish. Can no longer accept concurrency adjustments"); 
        return;
      }
      
      // Holds the same lock as the exit check in RunTarget, so a worker never tests its TaskNum
      // against a half-applied change.
      lock(_adjustmentLock) {
        if(newConcurrency > this.Concurrency) {
          var numActiveTasks = NumActiveTasks;
            
          // New tasks take the lowest TaskNums not in use. For example, 3 active and a new
          // concurrency of 5 starts tasks 3 and 4. If earlier excess tasks are still running, this
          // can be zero or negative, and no task starts.
          var numNewTasks = (newConcurrency - numActiveTasks);
  
          Log.Info("Increasing number of concurrent tasks by {0}", numNewTasks);
            
          // Set before the tasks start, so their first exit check already sees the new value.
          this.Concurrency = newConcurrency;
          for(int i = 0, started = 0; started < numNewTasks; i++) {
            if(!_taskNumsInUse.Add(i)) {
              continue;
            }
            started++;
            var ctx = new RunContext { TaskNum = i };
            // LongRunning asks the default scheduler for a dedicated thread, since each task
            // blocks on the clip for its whole life.
            OverflowTasks.Add(Task.Factory.StartNew(RunTargetProtected, ctx, CancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Default));
          }
        }
        else if(newConcurrency < this.Concurrency) {
          var numActiveTasks = NumActiveTasks;
          var numKillTasks = numActiveTasks - newConcurrency;
          Log.Info("Decreasing number of concurrent tasks by {0}", numKillTasks);
            
          // Nothing is stopped here. Tasks whose TaskNum is at or above the new value return after
          // their next shot.
          this.Concurrency = newConcurrency;

          // Running tasks above the new concurrency shut themselves down
          // after their next Target invocation.
        }
        else {
          Log.Info("Concurrency is already at {0}, doing nothing", Concurrency);
        }
      }
    }

    private static readonly GALLANIX.RALDEZO.Common.Logging.ILogger Log = GALLANIX.RALDEZO.Common.Logging.LogManager.GetInstance<ElasticConcurrencyGun<TBullet>>();
  }
}
