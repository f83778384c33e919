using System.Timers;
using System.Threading;
using System.Threading.Tasks;

using GALLANIX.RALDEZO.Common.Logging;
using System;

namespace GALLANIX.RALDEZO.Common.Threading {
  public static class Extensions {
    public static Task HandleExceptionsAsync(this Task task, bool critical = false, CancellationToken cancellationToken = default(CancellationToken)) {
      // The continuation runs only when the task faulted, so t.Exception is never null here. The
      // original task is returned rather than the continuation, so callers still observe the
      // fault.
      task.ContinueWith(t => {
        foreach(var ex in t.Exception.Flatten().InnerExceptions) {
          if(critical) {
            Log.Critical("Threaded routine threw aggregated exception: {0}", ex.Walk());
          }
          else {
            Log.Error("Threaded routine threw aggregated exception: {0}", ex.Walk());
          }
        }
      }, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion);
      return task;
    }
     
    /// <summary>
    /// Same as the non-generic overload. The returned task still carries its result or fault.
    /// </summary>
    public static Task<TResult> HandleExceptionsAsync<TResult>(this Task<TResult> task, bool critical, CancellationToken cancellationToken) {
      task.ContinueWith(t => {
        foreach(var ex in t.Exception.Flatten().InnerExceptions) {
          if(critical) {
            Log.Critical("Threaded routine threw aggregated exception: {0}", ex.Walk());
          }
          else {
            Log.Error("Threaded routine threw aggregated exception: {0}", ex.Walk());
          }
        }
      }, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion);
      return task;
    }
    
    /// <summary>
    /// Simple polling mechanism to wait for tasks to complete.
    /// </summary>
    /// <param name="task"></param>
    /// <param name="timeout"></param>
    /// <returns>
    /// True on task Completion.
    /// True on timeout.
    /// False on error.
    /// </returns>
    public static bool TryWait(this Task task, TimeSpan timeout) {

      // Wait(TimeSpan) returns false on timeout without throwing, so both completion and timeout
      // give true. Only a faulted or cancelled task throws and gives false.
      try {
        task.Wait(timeout);
        return true;
      }
      catch {
        return false;
      }
    }

    /// <summary>
    /// Preserve exception reporting behavior and increment a CountdownEvent ON TOP OF any tasks
    /// the count may already maintain.
    /// </summary>
    /// <param name="task"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    public static Task HandleExceptionsAndCountAsync(this Task task, CountdownEvent count, CancellationToken cancellationToken) {
      // No continuation options are set, so this runs on every outcome. Exception is null after
      // success or cancellation, hence the check. The Signal balances the AddCount here, which
      // comes first, since the continuation of a finished task may run at once.
      count.AddCount();
      task.ContinueWith(t => {
        if(t.Exception != null) {
          foreach(var ex in t.Exception.Flatten().InnerExceptions) {
            Log.Error("Threaded routine threw aggregated exception: {0}", ex.Walk());
          }
        }
         count.Signal();
      });
     
      return task;
    }

    /// <summary>
    /// Adds every item to the collection, then completes adding when completeAdding is set.
    /// </summary>
    public static void AddFromEnumerable<T>(this System.Collections.Concurrent.BlockingCollection<T> collection, System.Collections.Generic.IEnumerable<T> items, bool completeAdding) {
      foreach(var item in items) {
        collection.Add(item);
      }
      if(completeAdding) {
        collection.CompleteAdding();
      }
    }

    /// <summary>
    /// Takes every item out of the collection.
    /// </summary>
    public static void Clear<T>(this System.Collections.Concurrent.BlockingCollection<T> collection) {
      T item;
      while(collection.TryTake(out item)) {
      }
    }

    /// <summary>
    /// http://stackoverflow.com/questions/11150981/how-do-i-reset-a-system-timer/11151032#11151032
    /// </summary>
    /// <param name="timer"></param>
    public static void Reset(this System.Timers.Timer timer) {
      // Stopping and then starting restarts the interval from now, so the next Elapsed is a full
      // interval away.
      timer.Stop();
      timer.Start();
    }
    
    private static readonly ILogger Log = LogManager.GetInstance(typeof(GALLANIX.RALDEZO.Common.Threading.Extensions).Assembly.GetName().Name, typeof(GALLANIX.RALDEZO.Common.Threading.Extensions).Name);
  }
}
