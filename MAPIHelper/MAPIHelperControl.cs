/*
 * Sets up the helper at startup. It wires the engine's update, milestone, completion and error
 * events to the matching Send methods of the actions object and brings up the pipe. It then checks
 * that a supported Outlook is installed and that its bitness matches this process, sending an
 * issue report when they do not match. It also keeps a timer that periodically logs how long a
 * named activity has been running and stops the process once that passes a day. The timer and its
 * activity state are static and guarded by one lock.
 */
namespace MAPIHelper
{
	using GALLANIX.Common.Types;
	using MigrationEngine;
	using MigrationEngine.Arguments;
	using BravoTro.MigrationAssistant.ClientFramework;
	using BravoTro.MigrationAssistant.Helpers;
	using BravoTro.MigrationAssistant.Helpers.Automation;
	using BravoTro.MigrationAssistant.Helpers.Logging;
	using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
	using BravoTro.MigrationAssistant.WebServiceObjects;
	using System;
	using System.Diagnostics;
	using System.Threading;
	using System.Timers;

	public class MAPIHelperControl
	{
		/// <summary>
		/// Any exception from setup is logged and swallowed, so the object is still built with
		/// whatever wiring finished before the failure.
		/// </summary>
		public MAPIHelperControl(IMAPIHelperActions mapiHelperActions, IClientOperations clientOperations)
		{
			_mapiHelperActions = mapiHelperActions;
			_clientOperations = clientOperations;
			try
			{
				InitializeMAPIHelperControl();
			}
			catch (Exception e)
			{
				ClientAppLogging.Log("Exception occurred when starting MAPIHelperControl", e, TraceEventType.Error, 290001);
			}
		}

		private void InitializeMAPIHelperControl()
		{
			ClientAppLogging.Log(string.Format("Initializing MAPIHelperControl"), TraceEventType.Verbose);

			//setup events
			_mapiHelperActions.MigrationEngine.OnUpdate += _migrationEngine_OnUpdate;
			_mapiHelperActions.MigrationEngine.OnMilestone += _migrationEngine_OnMilestone;
			_mapiHelperActions.MigrationEngine.OnMigrationComplete += _migrationEngine_OnMigrationComplete;
			_mapiHelperActions.MigrationEngine.OnError += _migrationEngine_OnError;

			// Reading MigrationEngine for the subscriptions above creates the engine, so it exists
			// before the pipe starts and before any message arrives.
			_mapiHelperActions.InitializeClientHelperPipe();

			ClientAppLogging.Log("Wait for pipe messages.", TraceEventType.Warning);

			//check if we support this version of officeInfo
			if (!_clientOperations.IsSupportedOutlookInstalled())
			{
				// This early return, like those below, leaves the event subscriptions and the pipe
				// in place and only skips the remaining checks.
				ClientAppLogging.Log("MAPIHelperControl: Unsupported or no Outlook.", TraceEventType.Verbose);
				var issueReport = new IssueReport("MAPI Helper started, but not needed.");
				issueReport.interventionLevel = InterventionLevelEnum.none;
				_clientOperations.SendIssueReport(issueReport);
				return;
			}

			//check architecture match
			if (MachineHelper.IsCompiledAs64BitApplication)
			{
				//mapihelper is 64-bit
				if (OfficeHelper.Is64BitOutlook())
				{
					//supported
					ClientAppLogging.Log("MAPIHelperControl: Office is 64bit and CYDATIA will use the MAPI64Helper.", TraceEventType.Warning);
					return;
				}

				// A 64-bit helper next to 32-bit Outlook is reported with no intervention
				// required.
				ClientAppLogging.Log("MAPIHelperControl: Office is 32bit but the MapiHelper is 64bit.", TraceEventType.Warning);
				var issueReport = new IssueReport("MAPI Helper started, but not needed.");
				issueReport.interventionLevel = InterventionLevelEnum.none;
				_clientOperations.SendIssueReport(issueReport);
				return;
			}

			//mapihelper is 32-bit
			if (!OfficeHelper.Is64BitOutlook())
			{
				//supported
				ClientAppLogging.Log("MAPIHelperControl: Office is 32bit and CYDATIA will use the MAPI32Helper.", TraceEventType.Warning);
			}
			else
			{
				// Reached when Outlook is 64-bit but this process is not compiled as 64-bit.
				ClientAppLogging.Log("MAPIHelperControl: Office is 32bit and but the MAPIHelper isn't.", TraceEventType.Warning);
				var issueReport = new IssueReport("MAPI Helper started, but is not compiled as 32-bit.");
				issueReport.interventionLevel = InterventionLevelEnum.none;
				_clientOperations.SendIssueReport(issueReport);
			}
		}

		/// <summary>
		/// Each of these four handlers casts to the argument type the engine is expected to raise.
		/// Any other EventArgs type would throw InvalidCastException inside the handler.
		/// </summary>
		private void _migrationEngine_OnUpdate(object sender, EventArgs e)
		{
			var updateArgs = (UpdateArgs)e;
			_mapiHelperActions.SendHelperMigrationUpdate(updateArgs);
		}

		private void _migrationEngine_OnMilestone(object sender, EventArgs e)
		{
			var milestoneArgs = (MilestoneArgs)e;
			_mapiHelperActions.SendHelperMigrationMilestone(milestoneArgs);
		}

		private void _migrationEngine_OnMigrationComplete(object sender, EventArgs e)
		{
			var completedArgs = (CompletedArgs)e;
			_mapiHelperActions.SendHelperMigrationComplete(completedArgs);
		}

		private void _migrationEngine_OnError(object sender, EventArgs e)
		{
			var errorArgs = (ErrorArgs)e;
			_mapiHelperActions.SendHelperMigrationError(errorArgs);
		}

		private static void AddToDetailedResults(string key, string value)
		{
			AppDetailedMigrationResults.AddOrUpdate(key, value);
		}

		/// <summary>
		/// Reads and writes the DetailedResults held by the running MapiHelperApp, so entries added
		/// through AddToDetailedResults are shared with the rest of the application.
		/// </summary>
		private static DetailedResults AppDetailedMigrationResults
		{
			get
			{
				return MapiHelperApp.App.DetailedMigrationResults;
			}
			set
			{
				MapiHelperApp.App.DetailedMigrationResults = value;
			}
		}

		//allow long running operations to fire up and leave reminders in the log file
		private void StartActivityLoggingTimer(int minutes, string activityName)
		{
			lock (_ActivityLoggingTimerLock)
			{
				// The name and start time are replaced on every call, even while the timer runs,
				// so the reported duration counts from the latest call. The minutes value is used
				// only when the timer is first created.
				activityInProgress = activityName;
				activityStartTime = DateTime.UtcNow;
				if (!_ActivityLoggingTimerActive)
				{
					if (activityLoggingTimer == null)
					{
						ClientAppLogging.Log(string.Format("Starting ActivityLoggingTimer to fire every {0} minutes", minutes), TraceEventType.Verbose);
						activityLoggingTimer = new System.Timers.Timer();
						activityLoggingTimer.AutoReset = true;
						// For example, 5 minutes gives an interval of 300000 ms, and AutoReset
						// keeps the timer firing until it is stopped.
						activityLoggingTimer.Interval = (int)TimeSpan.FromMinutes(minutes).TotalMilliseconds;
						activityLoggingTimer.Elapsed += activityLoggingTimer_tick;
					}

					_ActivityLoggingTimerActive = true;
					activityLoggingTimer.Enabled = true;
					activityLoggingTimer.Start();
				}
				else
				{
					ClientAppLogging.Log("StartActivityLoggingTimer called while _ActivityLoggingTimerActive true", TraceEventType.Verbose);
				}
			}
		}

		private void StopActivityLoggingTimer()
		{
			lock (_ActivityLoggingTimerLock)
			{
				_ActivityLoggingTimerActive = false;
				if (activityLoggingTimer != null)
				{
					activityLoggingTimer.Stop();
					activityLoggingTimer.Interval = 32767;
					activityLoggingTimer.Enabled = false;
					// Dropping the reference means the next Start builds a new timer with a fresh
					// interval.
					activityLoggingTimer = null;
				}
				else
				{
					ClientAppLogging.Log("StopActivityLoggingTimer called while activityLoggingTimer is null", TraceEventType.Warning);
				}
			}
		}

		private void activityLoggingTimer_tick(object sender, ElapsedEventArgs e)
		{
			lock (_ActivityLoggingTimerLock)
			{
				// For example, a start 90.4 minutes ago is logged as "running for 90 minutes"
				// through the {1:0} format.
				TimeSpan elapsed = DateTime.UtcNow.Subtract(activityStartTime);
				double timeElapsed = elapsed.TotalMinutes;

				string message = string.Format("The activity: '{0}' has been running for {1:0} minutes", activityInProgress, timeElapsed);
				ClientAppLogging.Log(message, TraceEventType.Warning);

				//In the case of something that has been running for more than 1 day, exit the process and restart it
				if (timeElapsed > 1440)
				{
					message = string.Format("Application will exit and restart because activity '{0}' has been running over {1} minutes", activityInProgress, timeElapsed);
					ClientAppLogging.Log(message, TraceEventType.Warning);

					//send an issue report
					if (hungIssueSent == false)
					{
						// hungIssueSent is per instance and is set once. Later ticks past the
						// limit skip the report and the wait and go straight to stopping the
						// process.
						var issueReport = new IssueReport("CYDATIA Helper appears to have hung");
						issueReport.AddIssue(message, InterventionLevelEnum.none);
						issueReport.interventionLevel = InterventionLevelEnum.RequiredForUser;
						_clientOperations.SendIssueReport(issueReport);
						hungIssueSent = true;
						// The lock is held through this 10-second wait and the stop call, so Start
						// and Stop callers block meanwhile.
						Thread.Sleep(10000);
					}

					MapiHelperApp.App.StopThisProcess();
				}
			}
		}

		//activity logging

		private static volatile bool _ActivityLoggingTimerActive = false;
		/// <summary>
		/// Static, like the activity fields and the timer, so all instances share one timer and one
		/// activity record.
		/// </summary>
		private static object _ActivityLoggingTimerLock = new object();
		private static string activityInProgress = "activityInProgress";
		private static DateTime activityStartTime = DateTime.MaxValue;
		private static System.Timers.Timer activityLoggingTimer;
		private IMAPIHelperActions _mapiHelperActions;
		private IClientOperations _clientOperations;
		private volatile bool hungIssueSent;
	}
}
