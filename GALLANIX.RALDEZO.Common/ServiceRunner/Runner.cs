/*
 * Runs Job objects and sorts them into success and error groups. Both WaitAll overloads pass every
 * job to AsyncEnumeration.ForEach, the second with a concurrency limit, while WaitSuccess feeds
 * them through an AsyncDaisyChain that is stopped after the first success. In each case ExecuteJob
 * runs the job, calls the optional callback, stores the exception on failure and adds the job to
 * one of two shared ConcurrentBags. The Result is then built from array snapshots of those bags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using GALLANIX.RALDEZO.Common.Logging;

using GALLANIX.RALDEZO.Common.Performance;

using GALLANIX.RALDEZO.Common.Threading;

namespace GALLANIX.RALDEZO.Common.ServiceRunner {
  public abstract class Job {
    public abstract string Id { get; }
    public abstract void Run();
    public Exception Exception { get; set; }

    public override string ToString() {
      return Id;
    }
  }

  public class Result<TJob> where TJob : Job {
    public ICollection<TJob> SuccessJobs { get; private set; }
    public ICollection<TJob> ErrorJobs { get; private set; }

    public Result(ICollection<TJob> successJobs, ICollection<TJob> errorJobs) {
      SuccessJobs = successJobs;
      ErrorJobs = errorJobs;
    }

    /// <summary>
    /// Writes one line per failed job, with its Id and exception message separated by a tab.
    /// ExecuteJob sets Exception before it adds a job to ErrorJobs.
    /// </summary>
    public string ShowErrorMsgs() {

      var builder = new StringBuilder();
      foreach(var errorJob in ErrorJobs) {
        builder.AppendLine(string.Format("{0}\t{1}", errorJob.Id, errorJob.Exception.Message));
      }
      return builder.ToString();
    }

    /// <summary>
    /// This needs at least one success, so an empty job list gives false even with no errors.
    /// </summary>
    public bool HadTotalSuccess {
      get {
        return HadAnySuccess && ErrorJobs.Count == 0;
      }
    }
    public bool HadAnySuccess {
      get {
        return SuccessJobs.Count > 0;
      }
    }
  }

  public static class Runner {
    private static readonly ILogger Log = LogManager.GetInstance(typeof(Runner).Assembly.GetName().Name, typeof(Runner).Name);

    /// <summary>
    /// Return the first task result, in order, that satisfies success; otherwise the default result.
    /// </summary>
    /// <param name="tasks"></param>
    /// <param name="success"></param>
    /// <param name="defaultResult"></param>
    public static TResult WaitFallover<TResult>(Task<TResult>[] tasks, Func<TResult, bool> success, TResult defaultResult) {

      // Reading Result blocks on each task in array order, so a fast later task still waits behind
      // earlier ones. A faulted task throws AggregateException here instead of being skipped.
      foreach(var task in tasks) {
        if(success(task.Result)) {
          return task.Result;
        }
      }
      return defaultResult;
    }

    /// <summary>
    /// Wait for all jobs to complete.  Leave the success or fail responsibility to the caller.
    /// </summary>
    public static Result<TJob> WaitAll<TJob>(IEnumerable<TJob> jobs, Action<TJob> success = null, Action<TJob> error = null) where TJob : Job {

      // ConcurrentBag is used because ExecuteJob adds from several workers at once, so the order
      // of the result arrays need not match the order of the jobs.
      var successJobs = new ConcurrentBag<TJob>();
      var errorJobs = new ConcurrentBag<TJob>();

      var asyncEnum = new AsyncEnumeration();
      asyncEnum.ForEach(jobs, job => {
        ExecuteJob(job, successJobs, errorJobs, success, error);
      });

      return new Result<TJob>(successJobs.ToArray(), errorJobs.ToArray());
    }

    public static Result<TJob> WaitAll<TJob>(IEnumerable<TJob> jobs, int concurrency, Action<TJob> success = null, Action<TJob> error = null) where TJob : Job {

      var successJobs = new ConcurrentBag<TJob>();
      var errorJobs = new ConcurrentBag<TJob>();

      var asyncEnum = new AsyncEnumeration(concurrency);
      asyncEnum.ForEach(jobs, job => {
        ExecuteJob(job, successJobs, errorJobs, success, error);
      });

      return new Result<TJob>(successJobs.ToArray(), errorJobs.ToArray());
    }

    /// <summary>
    /// Wait for a successful completion of any of the passed jobs.  This faciliates fallover redundancy.
    /// </summary>
    public static Result<TJob> WaitSuccess<TJob>(IEnumerable<TJob> jobs) where TJob : Job {
      var successJobs = new ConcurrentBag<TJob>();
      var errorJobs = new ConcurrentBag<TJob>();

      var job1Chain = new AsyncDaisyChain();
      job1Chain.AddMethod<IEnumerable<TJob>, TJob>(joblist => joblist, false);
      // ExecuteJob returns true only when Run, the callback and the bag add all finish without
      // throwing. The null return passes nothing further down the chain.
      job1Chain.AddMethod<TJob, TJob>(job => {
        var success = ExecuteJob<TJob>(job, successJobs, errorJobs);
        if(success) {
          job1Chain.Stop();
        }
        return null;
      }, true);

      job1Chain.Start(jobs);

      return new Result<TJob>(successJobs.ToArray(), errorJobs.ToArray());
    }

    private static bool ExecuteJob<TJob>(TJob job, ConcurrentBag<TJob> successJobs, ConcurrentBag<TJob> errorJobs, Action<TJob> success = null, Action<TJob> error = null) where TJob : Job {

      var typeName = typeof(TJob).Name;
      
      Log.Verbose("Running {0}: {1}", typeName, job.Id);

      // The success callback runs inside the try, so if it throws, the job is recorded as an error
      // and the error callback runs instead.
      try {
        job.Run();
        if(success != null)
          success.Invoke(job);

        successJobs.Add(job);

        Log.Verbose("{0}: {1} completed successfully {0}: {1}", typeName, job.Id);
        return true;
      }
      catch(Exception ex) {

        job.Exception = ex;
        if(error != null)
          error.Invoke(job);

        errorJobs.Add(job);

        Log.Warning("{0}: {1} completed with error: {2}", typeName, job.Id, ex.Message);
        return false;
      }
    }
    
  }
}
