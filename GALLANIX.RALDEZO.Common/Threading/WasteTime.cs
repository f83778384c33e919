/*
 * Sleep blocks the calling thread, while DelayAsync returns a task that completes after the
 * timeout or is cancelled through the token.
 */
using System;
using System.Threading.Tasks;

using System.Threading;

namespace GALLANIX.RALDEZO.Common.Threading {
  public class WasteTime : IWasteTime {
    public void Sleep(TimeSpan timeout) {
      Thread.Sleep(timeout);
    }

    public Task DelayAsync(TimeSpan timeout, CancellationToken token = default(CancellationToken)) {
      return Task.Delay(timeout, token);
    }
  }
}
