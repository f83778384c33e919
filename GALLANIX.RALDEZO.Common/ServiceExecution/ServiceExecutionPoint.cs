/*
 * Runs a caller-supplied delegate with retries. Each attempt first honours cancellation and any
 * pause, and optionally times the call into a performance tracker. On failure, it picks an error
 * profile, counts the failure, lets the profile handle it, sleeps and calls itself again. Counts
 * live in ErrorState objects passed down the recursion and are capped per profile by MaxFails and
 * overall by DEFAULT_TOTAL_MAX_FAILS. Past a cap, the profile's EpicFail supplies the outcome, and
 * any exception it throws is wrapped in MigrationErrorException. Pause holds back attempts on
 * every thread through a shared CountdownEvent, and CancelSource stops further attempts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GALLANIX.Common.Types.Exceptions;
using GALLANIX.RALDEZO.Common.Logging;
using GALLANIX.RALDEZO.Common.Performance;
using GALLANIX.RALDEZO.Common.ResourcePool;

namespace GALLANIX.RALDEZO.Common.ServiceExecution
{
	public class ServiceExecutionPoint
	{
		public const int DEFAULT_MAX_FAILS = 3;
		/// <summary>
		/// The overall cap is 12 failures per top-level call. The check runs after counting, so the
		/// 12th failure goes to EpicFail and at most 12 attempts are made.
		/// </summary>
		public const int DEFAULT_TOTAL_MAX_FAILS = 4 * DEFAULT_MAX_FAILS;
		/// <summary>
		/// Default delay in milliseconds before each retry. Only a SleepBetweenErrors larger than
		/// this is logged before sleeping.
		/// </summary>
		public const int DEFAULT_SLEEP_BTWN_ERRORS = 3000;

		private static readonly ILogger Log = LogManager.GetInstance<ServiceExecutionPoint>();

		/// <summary>
		/// The event is unset while any Pause call is still sleeping. Each attempt waits on it, so
		/// a pause holds back new attempts on all threads using this instance but does not stop
		/// calls already running.
		/// </summary>
		private CountdownEvent _pauseEvent;

		public string Name { get; private set; }
		/// <summary>
		/// Milliseconds each retry sleeps after handling. It is read on every failure, so a change
		/// applies to later retries.
		/// </summary>
		public int SleepBetweenErrors { get; set; }
		/// <summary>
		/// Every caught exception is tested against each profile here. At most one may match,
		/// otherwise the call throws instead of retrying.
		/// </summary>
		public List<IServiceErrorProfile> ExpectedErrorProfiles { get; set; }
		public IServiceErrorProfile DefaultErrorProfile { get; set; }

		/// <summary>
		/// Cancelling this stops every later attempt on the instance: RunMethod checks it first and
		/// throws OperationCanceledException, which Execute rethrows without retrying.
		/// </summary>
		public CancellationTokenSource CancelSource { get; protected set; }

		private string _cancelReason;
		private object _cancelReasonLock = new object();
		protected string CancelReason
		{
			// A null or blank reason reads as a fixed fallback text, so the cancellation raised in
			// RunMethod always carries a message. The lock guards reads and writes from concurrent
			// Execute calls.
			get { lock(_cancelReasonLock) { return string.IsNullOrWhiteSpace(_cancelReason) ? "Unknown cancellation reason (ServiceExecutionPoint)." : string.Copy(_cancelReason); } }
			set { lock (_cancelReasonLock) { _cancelReason = value; } }
		}

		/// <summary>
		/// A pause's duration is added only when that pause starts from the unpaused state, so
		/// overlapping pauses add nothing. For example, Pause(5000) followed a second later by
		/// Pause(2000) on another thread adds only 5000.
		/// </summary>
		public int ApproximateTotalPauseTime { get; protected set; }

		public bool IsPaused
		{
			get { return !_pauseEvent.IsSet; }
		}

		/// <summary>
		/// Default chain: UnexpectedErrorProfile matches every exception, and the delay is
		/// DEFAULT_SLEEP_BTWN_ERRORS, 3000 ms.
		/// </summary>
		public ServiceExecutionPoint(string name) : this(name, new UnexpectedErrorProfile()) { }

		public ServiceExecutionPoint(string name, int sleepBetweenErrors) : this(name, new UnexpectedErrorProfile(), sleepBetweenErrors) { }

		public ServiceExecutionPoint(string name, IServiceErrorProfile defaultErrorProfile) : this(name, defaultErrorProfile, DEFAULT_SLEEP_BTWN_ERRORS) { }


		public ServiceExecutionPoint(string name, IServiceErrorProfile defaultErrorProfile, int sleepBetweenErrors)
		{
			SleepBetweenErrors = sleepBetweenErrors;

			Name = name;
			DefaultErrorProfile = defaultErrorProfile;
			ExpectedErrorProfiles = new List<IServiceErrorProfile>();
			CancelSource = new CancellationTokenSource();
			// The event starts at 1 and is signalled to 0 rather than created at 0. Reset in Pause
			// restores the initial count, and that count must be 1 to unset the event.
			_pauseEvent = new CountdownEvent(1);
			_pauseEvent.Signal();
		}

		/// <summary>
		/// The pool item is taken once and disposed when the whole retry sequence ends, so every
		/// retry and every Handle call gets the same resource.
		/// </summary>
		public object Execute<TResource, TPerfSample>(Func<TResource, object> method, ICallContext<TResource, TPerfSample> context)
			where TResource : class
			where TPerfSample : IPerformanceSample
		{
			using(var resourcePoolItem = context.GetResourcePoolItem())
				return Execute((TResource)resourcePoolItem, method, context, null, null);
		}

		/// <summary>
		/// errorStates is created on the first failure and passed down the recursion, holding one
		/// ErrorState per profile. Counts therefore survive when failures alternate: A, B, A leaves
		/// A at 2 and B at 1, and the total checked against the cap is their sum, 3.
		/// </summary>
		private object Execute<TResource, TPerfSample>(TResource resource, Func<TResource, object> method, ICallContext<TResource, TPerfSample> context, ErrorState lastState, List<ErrorState> errorStates)
			where TResource : class
			where TPerfSample : IPerformanceSample
		{
			try
			{
				return RunMethod(resource, method, context.PerfTracker, context.PerfTrackerSample);
			}
			catch (OperationCanceledException ex)
			{
				CancelReason = ex.Message;
				throw;
			}
			catch (Exception ex)
			{
				//get the error profile based on the exception type
				var errProfile = ExpectedErrorProfiles
								.Where(p => p.Identify(ex))
								.DefaultIfEmpty(DefaultErrorProfile)
								.ToArray();
				// DefaultErrorProfile is never tested with Identify; it is used only when no
				// expected profile matches. Two or more matches abort the call with this
				// exception, which carries no inner exception.
				if (errProfile.Length > 1)
					throw new Exception("ServiceExecutionPoint matched multiple error profiles - please adjust the identification methods so uniqueness is ensured.");

				var exErrorProfile = errProfile[0];
				errorStates = errorStates ?? new List<ErrorState>();
				ErrorState state;
				if (lastState != null && lastState.ErrorProfile.Equals(exErrorProfile))
					state = lastState;
				else if (errorStates.Any(x => x.ErrorProfile.Equals(exErrorProfile)))
					state = errorStates.Where(x => x.ErrorProfile.Equals(exErrorProfile)).FirstOrDefault();
				else
				{
					state = new ErrorState(exErrorProfile);
					errorStates.Add(state);
				}

				state.FailCount++;

				// context.Sender must be non-null here, because ToString is called on it for every
				// log line.
				Log.Debug(LogTemplateException, Name, exErrorProfile.UniqueName, state.FailCount, context.Sender.ToString(), ex.Message, ex.FormatExceptionData());

				//attempt to handle the exception until max failures are hit
				if (state.FailCount < exErrorProfile.MaxFails && errorStates.Sum(x => x.FailCount) < DEFAULT_TOTAL_MAX_FAILS)
				{
					// Only a PauseException from Handle is absorbed, after pausing for its
					// Duration. Any other exception from Handle leaves Execute without a retry or
					// EpicFail.
					try
					{
						exErrorProfile.Handle(resource, context, ex, state.FailCount);
					}
					catch (PauseException pEx)
					{
						// The failing thread sleeps through the pause and then also waits
						// SleepBetweenErrors below.
						Pause(pEx.Duration);
					}

					//sleep some time between exception handling efforts
					if (SleepBetweenErrors > DEFAULT_SLEEP_BTWN_ERRORS)
						Log.Debug(LogTemplateSleep, Name, exErrorProfile.UniqueName, state.FailCount, context.Sender.ToString(), SleepBetweenErrors);

					Thread.Sleep(SleepBetweenErrors);

					Log.Debug(LogTemplateRetry, Name, exErrorProfile.UniqueName, state.FailCount, context.Sender.ToString());

					// Each retry adds a stack frame, bounded by the 12-failure cap.
					return Execute(resource, method, context, state, errorStates);
				}

				//otherwise execute the 'Epic Fail' method
				try
				{
					// EpicFail's return value becomes the call's result. A cancellation it throws
					// passes through; any other exception is wrapped together with the profile,
					// sender, resource and fail count.
					return exErrorProfile.EpicFail(context, ex);
				}
				catch (OperationCanceledException ex2)
				{
					CancelReason = ex2.Message;
					throw;
				}
				catch (Exception ex2)
				{
					throw new MigrationErrorException(ex2.Message, ex2, exErrorProfile, context.Sender, resource, state.FailCount);
				}
			}
		}

		/// <summary>
		/// Unlike the resource overload, only the latest ErrorState is passed down. A change of
		/// profile starts a fresh FailCount while TotalFailCount carries on. For example, A, B, A
		/// gives A a FailCount of 1 again and a TotalFailCount of 3, so alternating errors are
		/// bounded only by the overall cap.
		/// </summary>
		public object Execute<TPerfSample>(Func<object> method, ICallContext<TPerfSample> context, ErrorState lastState = null) where TPerfSample : IPerformanceSample
		{
			try
			{
				return RunMethod(method, context.PerfTracker, context.PerfTrackerSample);
			}
			catch (OperationCanceledException ex)
			{
				CancelReason = ex.Message;
				throw;
			}
			catch (Exception ex)
			{
				//get the error profile based on the exception type
				var errProfile = ExpectedErrorProfiles
								.Where(p => p.Identify(ex))
								.DefaultIfEmpty(DefaultErrorProfile)
								.Single();

				//if the error state is for the same error profile we should keep the error count. Otherwise new state.
				ErrorState state;
				// Single throws InvalidOperationException when two expected profiles match, and
				// that exception leaves Execute directly.
				if (lastState != null && lastState.ErrorProfile.Equals(errProfile))
					state = lastState;
				else
					state = new ErrorState(errProfile) { TotalFailCount = lastState != null ? lastState.TotalFailCount : 0 };

				state.FailCount++;
				state.TotalFailCount++;

				Log.Debug(LogTemplateException, Name, errProfile.UniqueName, state.FailCount, context.Sender.ToString(), ex.Message, ex.FormatExceptionData());

				//attempt to handle the exception until max failures are hit
				if (state.FailCount < errProfile.MaxFails && state.TotalFailCount < DEFAULT_TOTAL_MAX_FAILS)
				{
					try
					{
						errProfile.Handle(context, ex, state.FailCount);
					}
					catch(PauseException pEx)
					{
						Pause(pEx.Duration);
					}

					//sleep some time between exception handling efforts
					if (SleepBetweenErrors > DEFAULT_SLEEP_BTWN_ERRORS)
						Log.Debug(LogTemplateSleep, Name, errProfile.UniqueName, state.FailCount, context.Sender.ToString(), SleepBetweenErrors);

					Thread.Sleep(SleepBetweenErrors);

					Log.Debug(LogTemplateRetry, Name, errProfile.UniqueName, state.FailCount, context.Sender.ToString());

					return Execute(method, context, state);
				}

				//otherwise execute the 'Epic Fail' method
				try
				{
					return errProfile.EpicFail(context, ex);
				}
				catch (OperationCanceledException ex2)
				{
					CancelReason = ex2.Message;
					throw;
				}
				catch(Exception ex2)
				{
					// No resource exists in this overload, so the wrapped exception gets null for
					// it.
					throw new MigrationErrorException(ex2.Message, ex2, errProfile, context.Sender, null, state.FailCount);
				}
			}
		}

		/// <summary>
		/// Same retry rules as the Func overload. A successful retry ends the call, and EpicFail
		/// completing without throwing also ends it; its return value is discarded.
		/// </summary>
		public void Execute<TPerfSample>(Action method, ICallContext<TPerfSample> context, ErrorState lastState = null) where TPerfSample : IPerformanceSample
		{
			try
			{
				RunMethod(method, context.PerfTracker, context.PerfTrackerSample);
			}
			catch (OperationCanceledException ex)
			{
				CancelReason = ex.Message;
				throw;
			}
			catch (Exception ex)
			{
				//get the error profile based on the exception type
				var errProfile = ExpectedErrorProfiles
								.Where(p => p.Identify(ex))
								.DefaultIfEmpty(DefaultErrorProfile)
								.Single();

				//if the error state is for the same error profile we should keep the error count. Otherwise new state.
				ErrorState state;
				if (lastState != null && lastState.ErrorProfile.Equals(errProfile))
					state = lastState;
				else
					state = new ErrorState(errProfile) { TotalFailCount = lastState != null ? lastState.TotalFailCount : 0 };

				state.FailCount++;
				state.TotalFailCount++;

				Log.Debug(LogTemplateException, Name, errProfile.UniqueName, state.FailCount, context.Sender.ToString(), ex.Message, ex.FormatExceptionData());

				//attempt to handle the exception until max failures are hit
				if (state.FailCount < errProfile.MaxFails && state.TotalFailCount < DEFAULT_TOTAL_MAX_FAILS)
				{
					try
					{
						errProfile.Handle(context, ex, state.FailCount);
					}
					catch (PauseException pEx)
					{
						Pause(pEx.Duration);
					}

					//sleep some time between exception handling efforts
					if (SleepBetweenErrors > DEFAULT_SLEEP_BTWN_ERRORS)
						Log.Debug(LogTemplateSleep, Name, errProfile.UniqueName, state.FailCount, context.Sender.ToString(), SleepBetweenErrors);

					Thread.Sleep(SleepBetweenErrors);

					Log.Debug(LogTemplateRetry, Name, errProfile.UniqueName, state.FailCount, context.Sender.ToString());

					Execute(method, context, state);
				}
				else
				{
					//otherwise execute the 'Epic Fail' method
					try
					{
						errProfile.EpicFail(context, ex);
					}
					catch (OperationCanceledException ex2)
					{
						CancelReason = ex2.Message;
						throw;
					}
					catch (Exception ex2)
					{
						throw new MigrationErrorException(ex2.Message, ex2, errProfile, context.Sender, null, state.FailCount);
					}
				}
			}
		}

		/// <summary>
		/// The order is: cancellation check, then the pause wait, then the call. Timing is recorded
		/// only when the method returns normally, so failed attempts add no sample.
		/// </summary>
		private object RunMethod<TResource, TPerfSample>(TResource resource, Func<TResource, object> method, IPerformanceTracker<TPerfSample> perfTracker, TPerfSample sample)
			where TResource : class
			where TPerfSample : IPerformanceSample
		{
			if(CancelSource.IsCancellationRequested)
			{
				CancelSource.Cancel();
				// This is raised only between attempts; a running method is never interrupted.
				// Execute's catch then stores this message back as the reason.
				throw new OperationCanceledException(CancelReason);
			}

			// If this execution point has been paused (externally) then stop
			// execution here.
			_pauseEvent.Wait();

			// This overload decides on perfTracker. The other two decide on sample and then use
			// perfTracker, so for those a sample needs a tracker.
			if(perfTracker != null)
			{
				var sw = new Stopwatch();
				sw.Start();
				var result = method.Invoke(resource);
				sw.Stop();
				sample.SetResponseTime(sw.ElapsedMilliseconds);
				perfTracker.AddSingleCallExecutionTime(sample);
				return result;
			}
			return method.Invoke(resource);
		}

		private object RunMethod<TPerfSample>(Func<object> method, IPerformanceTracker<TPerfSample> perfTracker, TPerfSample sample) where TPerfSample : IPerformanceSample
		{
			if (CancelSource.IsCancellationRequested)
			{
				CancelSource.Cancel();
				throw new OperationCanceledException(CancelReason);
			}

			// If this execution point has been paused (externally) then stop
			// execution here.
			_pauseEvent.Wait();

			if(sample != null)
			{
				var sw = new Stopwatch();
				sw.Start();
				var result = method.Invoke();
				sw.Stop();
				sample.SetResponseTime(sw.ElapsedMilliseconds);
				perfTracker.AddSingleCallExecutionTime(sample);
				return result;
			}
			return method.Invoke();
		}

		private void RunMethod<TPerfSample>(Action method, IPerformanceTracker<TPerfSample> perfTracker, TPerfSample sample) where TPerfSample : IPerformanceSample
		{
			if (CancelSource.IsCancellationRequested)
			{
				CancelSource.Cancel();
				throw new OperationCanceledException(CancelReason);
			}

			// If this execution point has been paused (externally) then stop
			// execution here.
			_pauseEvent.Wait();

			if (sample != null)
			{
				var sw = new Stopwatch();
				sw.Start();
				method.Invoke();
				sw.Stop();
				sample.SetResponseTime(sw.ElapsedMilliseconds);
				perfTracker.AddSingleCallExecutionTime(sample);
			}
			else
			{
				method.Invoke();
			}
		}

		private object _pauseLock = new object();
		/// <summary>
		/// Several threads may pause at once. The count tracks how many are still sleeping, and
		/// attempts resume when the last one signals. For example, Pause(5000) at 0 s and
		/// Pause(2000) at 1 s take the count to 1 and then 2; it drops to 1 at 3 s and to 0 at 5 s,
		/// when attempts resume.
		/// </summary>
		public void Pause(int duration)
		{
			Log.Warning("Pausing outgoing I/O for {0} milliseconds...", duration);

			// TryAddCount fails only when the count is zero, meaning not paused. The second check
			// under the lock stops two threads from both resetting; a thread that succeeds joins
			// the pause already running.
			if (!_pauseEvent.TryAddCount())
			{
				lock (_pauseLock)
				{
					if (!_pauseEvent.TryAddCount())
					{
						_pauseEvent.Reset();
						ApproximateTotalPauseTime += duration;
					}
				}
			}

			// This blocks the calling thread for the full duration.
			Thread.Sleep(duration);

			Log.Warning("Continuing outgoing I/O after {0} milliseconds", duration);
			// Each Pause, whether it reset the event or joined a pause, signals exactly once to
			// remove its own count.
			_pauseEvent.Signal();
		}

		#region Log templates
		/// <summary>
		/// Tab-separated fields: execution point name, profile name, attempt number, sender,
		/// message and formatted exception data.
		/// </summary>
		static readonly string LogTemplateException = "SERVICE METHOD WARNING\t{0}\t{1}\tAttempt #{2}\tContext: {3}\t{4}\t{5}";
		static readonly string LogTemplateSleep = "SERVICE METHOD SLEEPING\t{0}\t{1}\tAttempt #{2}\tContext: {3}\tDuration: {4}";
		static readonly string LogTemplateRetry = "SERVICE METHOD RETRY\t{0}\t{1}\tAttempt #{2}\tContext: {3}";
		#endregion

		/// <summary>
		/// FailCount counts one profile's failures. TotalFailCount counts all failures in the Func
		/// and Action overloads; the resource overload leaves it at 0 and sums FailCount across its
		/// list instead.
		/// </summary>
		public class ErrorState
		{
			public readonly IServiceErrorProfile ErrorProfile;
			public int FailCount;
			public int TotalFailCount;

			public ErrorState(IServiceErrorProfile errorProfile)
			{
				ErrorProfile = errorProfile;
				FailCount = 0;
			}
		}

		/// <summary>
		/// Default profile when the constructor is given none; its UniqueName is what the log lines
		/// show.
		/// </summary>
		public class UnexpectedErrorProfile : IServiceErrorProfile
		{
			public override string UniqueName
			{
				get { return "Unexpected"; }
			}

			/// <summary>
			/// The default profile, for any exception no expected profile identifies.
			/// </summary>
			public override bool Identify(Exception ex)
			{
				return true;
			}
		}
	}
}
