/*
 * Extension overloads that turn a millisecond count into a TimeSpan and forward it, along with the
 * token, to the sleeper or delayer.
 */
using System;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Threading {
  public static class ThreadSleeperExtensions {
    public static void Sleep(this IThreadSleeper sleeper, int milliseconds) {
      sleeper.Sleep(TimeSpan.FromMilliseconds(milliseconds));
    }
  }
  public static class TaskDelayerExtensions {
    public static Task DelayAsync(this ITaskDelayer delayer, int milliseconds, System.Threading.CancellationToken token = default(System.Threading.CancellationToken)) {
      return delayer.DelayAsync(TimeSpan.FromMilliseconds(milliseconds), token);
    }
    /// <summary>
    /// This overload adds no conversion and only passes the duration and token through.
    /// </summary>
    public static Task DelayAsync(this ITaskDelayer delayer, TimeSpan duration, System.Threading.CancellationToken token = default(System.Threading.CancellationToken)) {
      return delayer.DelayAsync(duration, token);
    }
  }
}
