using System;
using System.Threading;

using GALLANIX.RALDEZO.Common.Logging;

namespace GALLANIX.RALDEZO.Common.Threading {
  /// <summary>
  /// Threaded consumer of a BlockingTaskCollection implemented with a representative Bullet/Target metaphor.  A bullet
  /// is "fired" at a target for processing.
  /// </summary>
  /// <typeparam name="TBullet">
  /// The Target operation type.
  /// </typeparam>
  public class ConcurrencyGun<TBullet> : AbstractConcurrencyGun<TBullet, TBullet> {


    public ConcurrencyGun(Action<TBullet> target, int concurrency, CancellationToken cancelToken, int timeout = -1, int capacity = -1)
      : base(target, concurrency, cancelToken, timeout, capacity) {
    }

    /// <summary>
    /// Each worker consumes until the clip is completed and drained, or until the token is
    /// cancelled.
    /// </summary>
    protected override void RunTarget(AbstractConcurrencyGun<TBullet,TBullet>.RunContext ctx) {

      foreach(var shot in Clip.GetConsumingEnumerable(CancelToken)) {
        try {
          Target.Invoke(shot);
        }
        catch(OperationCanceledException) {
          // Cancellation ends this worker. Any other Target failure is logged, and the worker
          // moves on to the next shot.
          throw;
        }
        catch(Exception ex) {
          Log.Error("Target operation threw unhandled exception:\n{0}", ex.Walk());
        }
      }
    }

    private static readonly GALLANIX.RALDEZO.Common.Logging.ILogger Log = GALLANIX.RALDEZO.Common.Logging.LogManager.GetInstance<ConcurrencyGun<TBullet>>();
  }
}
