using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using GALLANIX.RALDEZO.Common.Logging;

namespace GALLANIX.RALDEZO.Common.Threading {
  /// <summary>
  /// Blocking thread-safe tree walker.  Each node's operation yields child nodes, which are queued and
  /// processed by a fixed number of worker tasks.
  /// 
  /// Method successes create more method applications, while failures can stop at the failed level of the call graph.
  /// </summary>
  /// <typeparam name="TNode">
  /// The tree node type.  The type parameter is the return value of the operation.
  /// </typeparam>
  public class AsyncTreeWalker<TNode> : IDisposable {

    /// <summary>
    /// Each queued node holds one count on _count until a worker finishes it, so the count reaches
    /// zero only when every node and every child it produced has been handled.
    /// </summary>
    private Func<TNode, IEnumerable<TNode>> _operation;
    private BlockingCollection<TNode> _nodePipeline;
    private Task[] _tasks;
    private CountdownEvent _count;

    public TaskScheduler Scheduler { get; private set; }

    /// <summary>
    /// Useful to signal outside of this thread of execution that the enumeration
    /// should stop.  This is checked in the Walk worker method before pulling a
    /// new node off the queue.  If this is produced before an operation is finished,
    /// it will allow it the run to completion.
    /// </summary>
    public CancellationToken CancelToken { get; private set; }
    public int Concurrency { get; private set; }
    public TimeSpan Timeout { get; private set; }

    public AsyncTreeWalker(TaskScheduler scheduler, CancellationToken cancelToken, int concurrency, TimeSpan timeout, Func<TNode, IEnumerable<TNode>> operation) {
      _operation = operation;
      Scheduler = scheduler;
      CancelToken = cancelToken;
      
      Concurrency = concurrency;
      Timeout = timeout;

      _nodePipeline = new BlockingCollection<TNode>();
      // Starts at 1 so the count cannot hit zero while Start is still queuing the seed nodes.
      // Start releases this extra count after its loop.
      _count = new CountdownEvent(1);

      var tasks = new List<Task>();
      var i = 0;
      // Workers begin consuming here, before Start is called. They block on the empty pipeline
      // until nodes are added.
      while(i < concurrency) {
        tasks.Add(Task.Factory
          .StartNew(Walk, cancelToken, TaskCreationOptions.None, scheduler)
          .HandleExceptionsAsync(false, CancellationToken.None));
        i++;
      }
      _tasks = tasks.ToArray();
    }

    public void Start(IEnumerable<TNode> nodes) {

      foreach(var node in nodes) {
        // The count is raised before the node is queued, so a worker cannot signal for a node that
        // was never counted.
        _count.AddCount();
        _nodePipeline.Add(node);
      }
      // Releases the constructor's initial count. With no seed nodes the count reaches zero here
      // and the wait below returns at once.
      _count.Signal();

      Log.Debug("Waiting for TreeWalk operations to finish...");
      try {
        // A timeout gives false, and the throw is caught just below, so Start logs it rather than
        // throwing. Cancellation surfaces as OperationCanceledException and is logged the same
        // way.
        if(!_count.Wait(Timeout, CancelToken)) {
          throw new Exception("AsyncTreeWalker blocked for too long.  CountdownEvent may have gone out-of-sync.");
        }
      }
      catch(OperationCanceledException ex) {
        Log.Error("Operation canceled prior to worker thread completion:\n{0}", ex.Walk());
      }
      catch(Exception ex) {
        Log.Critical("Caught unhandled exception prior to worker thread completion:\n{0}", ex.Walk());
      }
      finally {
        // This runs on success, timeout and cancellation alike. It ends the consuming enumerables
        // so idle workers can return.
        _nodePipeline.CompleteAdding();
        Log.Debug("Waiting for TreeWalk tasks to finish...");
        // The same Timeout applies again here, so Start can block for up to twice Timeout in
        // total.
        if(!Task.WaitAll(_tasks, (int)Timeout.TotalMilliseconds)) {
          Log.Warning("Tasks failed to fall through in alotted timeout");
        }
        Log.Debug("TreeWalk finished");
      }
    }

    private void Walk() {
      try {
        foreach(var node in _nodePipeline.GetConsumingEnumerable(CancelToken)) {

          IEnumerable<TNode> children = null;
          try {
            if(!CancelToken.IsCancellationRequested) {
              children = _operation.Invoke(node);

              if(children != null) {
                foreach(var child in children) {
                  if(!CancelToken.IsCancellationRequested) {
                    // The child is counted while the parent's count is still held, so the total
                    // stays above zero while the tree grows.
                    _count.AddCount();
                    _nodePipeline.Add(child);
                  }
                }
              }
            }
            
          }
          catch(OperationCanceledException) {
            throw;
          }
          catch(Exception ex) {
            // NOTE: We want operational exceptions to bubble up to the main thread (hence the
            // OperationCanceledException clause above with the 'throw;').  These operations can throw
            // tons of undesired exceptions, so in the interest of being as robust as possible, we silently swallow
            // these.  People using this class should be aware that unhandled exceptions in the called 
            // operation will never terminate the AsyncTreeWalker task.
            Log.Error("Node operation threw unhandled exception:\n{0}", ex.Walk());
          }
          finally {
            // We 'finally' the countdown signal so that no miscalculations about remaining tasks can occur
            // when users throw exceptions in delegate operations.
            if(!CancelToken.IsCancellationRequested && _count != null) {
              // After cancellation, counts are no longer released. Start's wait then ends through
              // the token instead of the count.
              _count.Signal();
            }
          }
          
        }
      }
      catch(OperationCanceledException) {
        // Rethrowing leaves the task cancelled, and HandleExceptionsAsync skips cancelled tasks,
        // so cancellation is not logged as an error.
        throw;
      }
      catch (Exception ex) {
        Log.Critical("Caught exception while iterating AsyncTreeWalker consuming enumerable:\n{0}", ex.Walk());
        // If this happens we're hopelessly lost. Try to free up any outstanding waiters in the main thread.
        if(_count != null) {
          // Reset(0) sets the event, which releases Start's Wait even though nodes are still
          // outstanding.
          _count.Reset(0);
        }
        throw;
      }
    }

    public void Dispose() {
      if(_nodePipeline != null) {
        _nodePipeline.Dispose();
        _nodePipeline = null;
      }
      if(_count != null) {
        _count.Dispose();
        _count = null;
      }
    }

    private static readonly ILogger Log = LogManager.GetInstance<AsyncTreeWalker<TNode>>();
  }

  /// <summary>
  /// THIS IS EXPLORATORY AND UNSTABLE
  /// 
  /// Thread-safe tree walker that starts a task per node.
  /// </summary>
  /// <typeparam name="TNode">
  /// The tree node type.  The type parameter is the return value of the operation.
  /// </typeparam>
  [Obsolete("Unclear if managing task blocking with non-TPL constructs is a safe way to handle concurrency here")]
  public class AsyncTreeWalkerUnsafe<TNode> {

    private Func<TNode, IEnumerable<TNode>> _operation;
    private TaskScheduler _scheduler;
    private CancellationToken _cancelToken;

    public CountdownEvent Countdown { get; private set; }

    public AsyncTreeWalkerUnsafe(TaskScheduler scheduler, CancellationToken cancelToken, Func<TNode, IEnumerable<TNode>> operation) {
      _scheduler = scheduler;
      _cancelToken = cancelToken;
      _operation = operation;
      // Starts at 1 so scheduling the seed nodes cannot drive the count to zero early. Start
      // signals it once all seeds are scheduled.
      Countdown = new CountdownEvent(1);
    }

    public void Start(IEnumerable<TNode> nodes) {

      foreach(var node in nodes) {
        Walk(node);
      }
      Countdown.Signal();
      Log.Debug("Waiting for TreeWalk to finish...");
      Countdown.Wait();
      Log.Debug("TreeWalk finished");
    }

    private void Walk(TNode node) {

      // HandleExceptionsAndCountAsync adds one count per node task and signals it when the task
      // ends, whether it ran, faulted or was cancelled.
      Task.Factory.StartNew(
        () => {

          _cancelToken.ThrowIfCancellationRequested();
          
          var children = _operation.Invoke(node);
          if(children != null) {
            foreach(var child in children) {
              _cancelToken.ThrowIfCancellationRequested();
              // Walk only schedules the child, so the child's count is added before this parent
              // task ends and signals.
              Walk(child);
            }
          }

        }, _cancelToken, TaskCreationOptions.None, _scheduler)
        .HandleExceptionsAndCountAsync(Countdown, CancellationToken.None /* Distinct from a users _cancelToken */ );

    }

    private static readonly ILogger Log = LogManager.GetInstance(typeof(AsyncTreeWalkerUnsafe<TNode>).Assembly.GetName().Name, typeof(AsyncTreeWalkerUnsafe<TNode>).Name);
  }
}
