/*
 * Collects machine, Outlook and network diagnostics into PCInventory objects, uploads log files to
 * blob storage, reports finished actions to the web service, and starts and watches the
 * OutlookAssistantSCM helper process. Action reports go through ReportCompletedAction to
 * SendCompletedActionReport. A report that fails to post is kept in actionResultQueue, where
 * SendPendingCompletedActionResults can resend it or RemovePreviousActionReport can drop it; each
 * result's Purge flag marks what may leave the queue. Each attempt to send a report also samples
 * screensaver and lock state, which updates the shared desktop state tracker. Some inventory
 * methods assign Notes outright while others append to it, so their call order decides which notes
 * survive.
 */
using GALLANIX.RALDEZO.Common;
using GALLANIX.RALDEZO.EventManagement;
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.IO;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public class SharedOperations : ISharedOperations
    {
        #region "CLASS LEVEL VARIABLES"
        
        /// <summary>
        /// Error code attached to log entries that have no more specific code; below it is also
        /// passed with some informational and warning entries, not only errors.
        /// </summary>
        private const int UnclassifiedErrorCode = 7575757;
        /// <summary>
        /// Codes passed to ClientAppLogging by SendCompletedActionReport: the first when the
        /// service reply is absent or not successful, the second when building or posting the
        /// report throws.
        /// </summary>
        private const int ReportActionFailedErrorCode = 1000062;
        private const int ReportActionExceptionErrorCode = 1000063;

        /// <summary>
        /// _eventDispatcher is only stored by the constructor; _desktopStateTracker receives the
        /// observed state on every call of ScreenSaverIsActive or DesktopIsLocked.
        /// </summary>
        private IEventDispatcher _eventDispatcher;
        private IDesktopStateTracker _desktopStateTracker;
        /// <summary>
        /// Reports whose delivery failed, held in memory for a later resend. It stays null until
        /// the first failure, so every reader checks for null first. An entry leaves only when its
        /// Purge flag is true, either after a successful resend or after RemovePreviousActionReport
        /// marks it.
        /// </summary>
        public volatile List<ActionResult> actionResultQueue;
        /// <summary>
        /// File and patch number used by DoesWindowsRequirePatches, which reports this patch number
        /// when the file exists on an OS whose name contains Windows 7 and was last written before
        /// a fixed cutoff.
        /// </summary>
        private string DotNetFile = @"C:\Windows\Microsoft.NET\Framework\v2.0.50727\System.Design.dll";
        private string DotNetFilePatchRequired = "3023215";
        /// <summary>
        /// Passed by UninstallBundle to RegistryHelper.GetBundleUninstallString to get the command
        /// line that removes the bundle.
        /// </summary>
        internal static readonly Guid BundleUpgradeCode = new Guid("{00755CBC-C42C-4E7F-9816-B4A5797BE8FC}");

        /// <summary>
        /// Raised by AddOutlookInfoToInventory, with a null sender and empty EventArgs, when a
        /// detected Outlook version fails OfficeHelper.IsOutlookVersionAt2010OrHigher.
        /// </summary>
        public event EventHandler OnUnsupportedOutlookFound;

        #endregion

        #region "CONSTRUCTORS"

        /// <summary>
        /// Only stores the two collaborators; actionResultQueue is not created here and stays null
        /// until a report fails to send.
        /// </summary>
        public SharedOperations(IEventDispatcher eventDispatcher, IDesktopStateTracker desktopStateTracker)
        {
            _eventDispatcher = eventDispatcher;
            _desktopStateTracker = desktopStateTracker;
        }

        #endregion

        #region "FUNCTIONS"

        /// <summary>
        /// Writes one informational log line per finished action: time, ID, description, Completed
        /// or Failed from result.Successful, the Information status, and the duration in brackets,
        /// so a timeTaken of 1200 ends the line with [1200]. When both are present, the full
        /// exception from result.Exception is appended and the exception text in result.Information
        /// is left out.
        /// </summary>
        public void LogActionResponse(DateTime time, CVAction action, ActionResult result, int timeTaken)
        {
            string logToAppend = string.Format("{0} [Action ID:{1} - {2} :: {3}] {4} [{5}]", time, action.ActionID, action.ActionDescription, result.Successful ? WebServiceConstants.Actions.ActionStatus.Completed : WebServiceConstants.Actions.ActionStatus.Failed, result != null && result.Information != null ? result.Information.Status : string.Empty, timeTaken);

            //if we get an exception object, we should log it
            if (result.Exception != null)
            {
                // Exception.ToString includes type, message and stack trace, so this form is
                // longer than the message-only text kept in Information.
                logToAppend += string.Format(" [Exception Details: {0}]", result.Exception.ToString());
            }
            else if (result.Information != null && result.Information.Exception != null)
            {
                logToAppend += string.Format(" [Exception Info: {0}]", result.Information.Exception);
            }

            ClientAppLogging.Log(logToAppend, TraceEventType.Information, 0);
        }


        /// <summary>
        /// Takes everything after the first "//" of the endpoint as the name to look up, so any
        /// path after the host stays in the string passed on. Any exception, for example from a
        /// null endpoint, falls back to a lookup of the fixed autodiscover host; ListDNSHostEntries
        /// catches its own errors, so the caller always gets text back.
        /// </summary>
        public string ListDNSHostEntriesOnEndPoint(string autodiscoverEndPoint)
        {
            try
            {
                string domain = autodiscoverEndPoint.Substring(autodiscoverEndPoint.IndexOf("//", StringComparison.InvariantCultureIgnoreCase) + 2);
                return ListDNSHostEntries(domain);
            }
            catch
            {
                return ListDNSHostEntries(@"autodiscover-s.outlook.com");
            }
        }


        /// <summary>
        /// Describes a DNS lookup as one line of text instead of throwing: host name, then aliases
        /// and addresses, each list joined with ':'. A SocketException and any other exception each
        /// produce a message saying the address is not valid, the latter with the exception
        /// message.
        /// </summary>
        public string ListDNSHostEntries(string domainName)
        {
            string results = string.Format("DNS lookup not executed on domain '{0}'", domainName);
            try
            {
                IPHostEntry host = Dns.GetHostEntry(domainName);
                if (host != null)
                {
                    List<string> ips = new List<string>();
                    foreach (IPAddress currentip in host.AddressList)
                    {
                        ips.Add(currentip.ToString());
                    }
                    results = string.Format("DNS.GetHostEntry({0}) returned HostName: '{1}' Aliases: {2} and Addresses: {3}", domainName, host.HostName, string.Join(":", host.Aliases), string.Join(":", ips));
                }
                else
                {
                    results = string.Format("DNS.GetHostEntry({0}) returned nothing", domainName);
                }
            }
            catch (SocketException)
            {

                results = string.Format("GetHostEntry({0})- socket error implies that address is not valid", domainName);
            }
            catch (Exception ex)
            {
                results = String.Format("DNS.GetHostEntry({0}) - exception implies that address is not valid - {1}", domainName, ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Stamps the action's ID, description and duration onto the result, logs it, and tries to
        /// deliver it at once. When delivery fails the result is queued, creating the queue on
        /// first use, for SendPendingCompletedActionResults to resend. The returned Purge value is
        /// true only when this delivery attempt succeeded.
        /// </summary>
        public bool ReportCompletedAction(CVAction action, ActionResult result, int timeTaken)
        {

            result.ActionID = action.ActionID;
            result.ActionDescription = action.ActionDescription;
            result.TimeTaken = timeTaken;

            LogActionResponse(DateTime.UtcNow, action, result, timeTaken);

            if (!SendCompletedActionReport(result))
            {
                if (actionResultQueue == null)
                {
                    actionResultQueue = new List<ActionResult>();
                }
                actionResultQueue.Add(result);
                ClientAppLogging.Log(string.Format("Queue failed delivery of {1} action report {0} for later attempt", result.ActionDescription, result.Successful ? "successful" : "failed"), TraceEventType.Warning);
            }
            return result.Purge;
        }

        /// <summary>
        /// Posts one result to the web service and records the outcome in result.Purge, which is
        /// also returned. Purge is cleared first, so a queued result that fails again keeps false
        /// and stays queued. Empty PC or user tokens are only logged as warnings; the report is
        /// still sent.
        /// </summary>
        public bool SendCompletedActionReport(ActionResult result)
        {
            result.Purge = false;

            try
            {
                ReportActionRequest reportActionRequest = new ReportActionRequest();
                reportActionRequest.ActionID = result.ActionID;
                reportActionRequest.ActionStatus = result.Successful ? WebServiceConstants.Actions.ActionStatus.Completed : WebServiceConstants.Actions.ActionStatus.Failed;
                reportActionRequest.TimeTaken = result.TimeTaken;
                reportActionRequest.PCToken = result.PCToken;
                reportActionRequest.UserToken = result.UserToken;
                // Both checks scan the running processes and also push what they find into
                // _desktopStateTracker, so every send attempt refreshes that shared state.
                reportActionRequest.ScreensaverIsActive = ScreenSaverIsActive();
                reportActionRequest.DesktopIsLocked = DesktopIsLocked();

                if (result.Information != null)
                {
                    reportActionRequest.ActionInformation = result.Information;
                    reportActionRequest.ActionInformation.DetailedResultsDict = result.Information.DetailedResultsDict;
                    reportActionRequest.ActionInformation.Exception = result.Information.Exception;
                }
                else
                {
                    ClientAppLogging.Log("SendCompletedActionReport result.Information is null");
                }


                if (reportActionRequest.PCToken == Guid.Empty)
                {
                    ClientAppLogging.Log(string.Format("Reporting {0} back to bravotro with empty PCToken: '{1}'.\n", result.ActionDescription, reportActionRequest.PCToken), TraceEventType.Warning);
                }
                if (reportActionRequest.UserToken == Guid.Empty)
                {
                    ClientAppLogging.Log(string.Format("Reporting {0} back to bravotro with empty UserToken: '{1}'.\n", result.ActionDescription, reportActionRequest.UserToken), TraceEventType.Warning);
                }


                // A null reply makes reading Message throw, and a Message of another type makes
                // this cast throw; the catch below logs either with the exception code. A null
                // PostCompletion or PostSuccessful false takes the failure branch instead. In all
                // of these Purge stays false.
                PostCompletion postCompletion = (PostCompletion)(WebServiceClient.ReportAction(reportActionRequest).Message);
                if (postCompletion != null && postCompletion.PostSuccessful)
                {
                    // This text is built only for the log: the status, or '?' when it is empty,
                    // then detailed results and exception text when present.
                    string detailedMessage = "";
                    if (result.Information != null)
                    {

                        if (!string.IsNullOrEmpty(result.Information.Status))
                        {
                            detailedMessage = result.Information.Status;
                        }
                        else
                        {
                            detailedMessage = "?";
                        }
                        if (result.Information.DetailedResultsDict != null)
                        {
                            detailedMessage = detailedMessage + " DetailedResults: " + result.Information.DetailedResultsDict.ToString(true);
                        }
                        if (!string.IsNullOrEmpty(result.Information.Exception))
                        {
                            detailedMessage = detailedMessage + " Exception: " + result.Information.Exception;
                        }

                        ClientAppLogging.Log(string.Format("Reported completed action '{0}' with status: {1} and actionInformation: '{2}'\n", result.ActionDescription, reportActionRequest.ActionStatus, detailedMessage));
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Reported completed action '{0}' with status: {1} and no actionInformation\n", result.ActionDescription, reportActionRequest.ActionStatus, detailedMessage));
                    }
                    // Only a successful post sets Purge, which lets the queue drop this result.
                    result.Purge = true;
                }
                else
                {
                    ClientAppLogging.Log("Unable to report completed action back to BravoTro.\n", TraceEventType.Error, ReportActionFailedErrorCode);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in ReportCompletedAction.\n", ex, TraceEventType.Error, ReportActionExceptionErrorCode);
            }

            return result.Purge;

        }

        /// <summary>
        /// Resends every queued result; each send resets that result's Purge to the outcome of this
        /// attempt. The second pass removes delivered entries walking backward, because RemoveAt
        /// shifts later items down and a forward walk would skip the entry after each removal.
        /// Returns true only when at least one result was resent and the queue ended empty: with
        /// three queued and two delivered, two are removed and false is returned with one left.
        /// </summary>
        public bool SendPendingCompletedActionResults()
        {
            try
            {
                int resendCount = 0;
                if (actionResultQueue != null && actionResultQueue.Any())
                {
                    foreach (ActionResult result in actionResultQueue)
                    {

                        SendCompletedActionReport(result);

                    }
                    // remove sent messages from the queue
                    for (int ctr = actionResultQueue.Count - 1; ctr >= 0; ctr--)
                    {
                        ActionResult result = actionResultQueue[ctr];

                        if (result.Purge)
                        {
                            LoggingHelper.Log(string.Format("Successfully resent {1} action result: {0}", result.ActionDescription, result.Successful ? "successful" : "failed"), TraceEventType.Verbose);
                            actionResultQueue.RemoveAt(ctr);
                            resendCount++;
                        }
                    }
                }
                // With nothing resent the && stops before Count is read, so a null queue gives
                // false without throwing.
                return resendCount > 0 && actionResultQueue.Count == 0;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Exception in SendPendingCompletedActionResults", ex, TraceEventType.Error, UnclassifiedErrorCode);
                return false;
            }
        }

        /// <summary>
        /// Checks the installed .NET Framework version, then makes up to three attempts to get the
        /// OutlookAssistantSCM process running. Only major 5, or major 4 with minor at least 5,
        /// passes; any other major, or a missing or unparsable value, returns false before anything
        /// starts. An attempt that finds the process already running returns true at once. A launch
        /// that fails returns false without further attempts.
        /// </summary>
        public bool EnsureIoTClientIsRunning(string arguments, int allowanceTimeMS, bool openNoWindow)
        {
            /// attempt to 
            /// 1. start client if process isnt running
            /// 2. wait a bit to see if client fails
            /// 3. if the process is running return true
            /// 
            const int MAX_STARTS = 3;
            try
            {
                string netFramework = RegistryHelper.NETFrameworkVersion;
                Version fwv;

                if (!string.IsNullOrEmpty(netFramework) && Version.TryParse(netFramework, out fwv))
                {
                    switch(fwv.Major)
                    {
                        case 5:
                            break;
                        // Major 4 falls through to the log and false only when its minor is below
                        // 5: 4.8 breaks out of the switch and continues, 4.0 returns false.
                        case 4:
                            if (fwv.Minor >= 5)
                            {
                                break;
                            }
                            ClientAppLogging.Log("OutlookAssistantSCM cannot be started as .Net Framework is too low and needs update " + netFramework);
                            return false;
                        default:
                            ClientAppLogging.Log("OutlookAssistantSCM cannot be started as .Net Framework is too low or not found " + netFramework);
                            return false;
                    }
                }
                else
                {
                    ClientAppLogging.Log("OutlookAssistantSCM cannot be started as .Net Framework cannot be not found " + netFramework);
                    return false;
                }


                // j counts down with a post-decrement, so the body runs with j equal to 2, 1 and
                // 0: three attempts, and the retry log shows that remaining count.
                int j = MAX_STARTS;
                while (j-- > 0)
                {
                   
                    const int milliseconds = 1000;
                    bool outlookAssistantSCM_isnt_running_right_now = !IsIoTClientAppRunning();


                    // only run the outlookassistant if its not big running already
                    if (outlookAssistantSCM_isnt_running_right_now)
                    {

                        // The arguments are wrapped in double quotes so the whole string, such as
                        // the token passed by StartOutlookAssistantSCM, reaches the process as one
                        // argument.
                        var iotApp = new ProcessHelper(
                            ApplicationConstants.ProcessNameOutlookAssistantSCM,
                            ProcessHelper.OutlookAssistantSCMPath,
                            $"\"{arguments}\"");

                        ClientAppLogging.Log($"Starting OutlookAssistantSCM application {iotApp.ProcessPath}.");

                        string error;
                        // A failed launch ends the method with false at once; only a process that
                        // launched but did not show as running gets another attempt.
                        if (!iotApp.TryStartManaged(out error))
                        {
                            ClientAppLogging.Log("Failed to start '" + iotApp.ProcessName + " " + iotApp.Arguments + "' due to exception " +  error + " ", TraceEventType.Warning);
                            return false;
                        }
                        // The wait allows twice allowanceTimeMS, polled once per second:
                        // StartOutlookAssistantSCM passes 60000, giving up to 120 checks, about
                        // two minutes, per attempt. The first check that finds the process running
                        // returns true.
                        var timeWaiting = allowanceTimeMS * 2;
                        while (timeWaiting > 0)
                        {
                            Thread.Sleep(milliseconds);
                            if (iotApp.IsRunning)
                            {
                                return true;
                            }
                            timeWaiting -= milliseconds;
                        }
                        // Reached only when the whole wait passed without the process running.
                        // continue starts the next attempt, which first checks again whether the
                        // process has appeared.
                        if (!iotApp.IsRunning)
                        {
                            ClientAppLogging.Log($"SCM Client process '{iotApp.ProcessName}' does not appear to have started. Retries remaining: {j}", TraceEventType.Warning);
                            continue;    //go to the next retry
                        }
                        else
                        {
                            return true;
                        }

                    }
                    // An attempt that finds the process already running returns here without
                    // starting another copy.
                    return true;  /// its already running
                }
                
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Giving up on starting SCM client process {ex}", TraceEventType.Warning);
            }

            // Reached after all three attempts time out, or after an exception; both end with
            // false.
            ClientAppLogging.Log("Giving up on starting SCM client process", TraceEventType.Warning);
            return false;
        }

        /// <summary>
        /// Builds a ProcessHelper for the OutlookAssistantSCM name and path only to read IsRunning;
        /// nothing is started.
        /// </summary>
        public bool IsIoTClientAppRunning()
        {
            var OutlookAssistantSCM = new ProcessHelper(
                ApplicationConstants.ProcessNameOutlookAssistantSCM,
                ProcessHelper.OutlookAssistantSCMPath
                );
            return OutlookAssistantSCM.IsRunning;
        }

        /// <summary>
        /// Prefers the IoT token saved in persisted user data and calls iotTokenRetriever only when
        /// that is blank, passing the same user data, which may be null. With a token, the start
        /// runs on a new thread so the caller is not held for the minutes EnsureIoTClientIsRunning
        /// can wait; without one nothing starts. The method returns before the start finishes, so
        /// its log line cannot say whether the process came up.
        /// </summary>
        public void StartOutlookAssistantSCMIfNeeded(Func<SKUserData, string> iotTokenRetriever)
        {
            // hitWebService becomes true once the start thread is launched; slow records whether
            // the retriever was called.
            bool hitWebService = false;
            bool slow = false;
            var localData = PersistedClientData.GetUserData();
            string iotToken = localData?.IoTSasToken;
            if (string.IsNullOrWhiteSpace(iotToken))
            {
                slow = true;  // this call takes a while so only do it if needed
                iotToken = iotTokenRetriever(localData);
            }

            if (!string.IsNullOrWhiteSpace(iotToken))
            {
                // The lambda captures iotToken after any call to the retriever, so the thread
                // starts with the final token value.
                var thread = new Thread(() => 
                    {
                        StartOutlookAssistantSCM(iotToken);
                    }
                );
                thread.Start();
                hitWebService = true;
            }

            ClientAppLogging.Log($"StartOutlookAssistantSCMIfNeeded {(hitWebService?" started":" not started because there is no token yet.")} made web service call: {slow}");
        }

        /// <summary>
        /// Runs on the thread created by StartOutlookAssistantSCMIfNeeded. The catch keeps an
        /// exception from escaping that thread, where an unhandled exception would end the process.
        /// The boolean result of EnsureIoTClientIsRunning is discarded.
        /// </summary>
        private void StartOutlookAssistantSCM(string iotToken)
        {
            try
            {
                EnsureIoTClientIsRunning(iotToken, 60000, openNoWindow: true);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Not starting OutlookAssistantSCM because of exception", ex, TraceEventType.Error, UnclassifiedErrorCode);
            }
        }

        /// <summary>
        /// Drops queued reports for the given action ID. Matching entries get Purge set, then a
        /// backward pass removes every entry whose Purge is true, so RemoveAt never shifts an item
        /// that has not been visited yet. Returns true when anything was removed; a null or empty
        /// queue returns false.
        /// </summary>
        public bool RemovePreviousActionReport(int actionID)
        {
            int resendCount = 0;
            if (actionResultQueue != null && actionResultQueue.Count > 0)
            {
                // mark previous actions for deletions
                foreach (ActionResult result in actionResultQueue)
                {
                    if(result.ActionID == actionID)
                    {
                        result.Purge = true;
                    }
                }

                // remove marked messages from the queue
                for (int ctr = actionResultQueue.Count - 1; ctr >= 0; ctr--)
                {
                    ActionResult result = actionResultQueue[ctr];

                    if (result.Purge)
                    {
                        LoggingHelper.Log(string.Format("Removing previous {1} action result: {0}", result.ActionDescription, result.Successful ? "successful" : "failed"), TraceEventType.Verbose);
                        actionResultQueue.RemoveAt(ctr);
                        resendCount++;
                    }
                }
            }
            return resendCount > 0;
        }

        /// <summary>
        /// Polls once a second until no process with the given name exists, for at most maxMinutes
        /// times 60 checks; the default of 15 gives 900. Returns the elapsed seconds when the
        /// process is gone, otherwise a still-running message. DateTime.MinValue in finish means no
        /// exit was seen.
        /// </summary>
        private string WaitAndReturnDurationOfProcess(string processName, int maxMinutes = 15)
        {
            var start = DateTime.UtcNow;
            var finish = DateTime.MinValue;
            int sleepTotalSecs = maxMinutes * 60;
            const int sleepPeriod = 1000; // 1 sec
            for (int i = 0; i < sleepTotalSecs; i++)
            {
                // If the desired process has qautomatically exited
                if (System.Diagnostics.Process.GetProcessesByName(processName).Length == 0)
                {
                    finish = DateTime.UtcNow;   // record finish time
                    break;  // Stop one we're finished. By default we wont wait longer than 15mins though.
                }
                // Otherwise we wait a second and check again
                Thread.Sleep(sleepPeriod);
            }
            string finishedString = $"still running after {maxMinutes} minutes";
            if (finish != DateTime.MinValue)
                finishedString = "completed in " + (finish.Subtract(start)).TotalSeconds + " seconds";

            return finishedString;
        }

        /// <summary>
        /// Overload with a local flag that no caller can set, so only idleness or the time limit
        /// ends the wait.
        /// </summary>
        public bool WaitForUserInactivity(int minutesIdle, int maxMinutesToWait)
        {
            bool endWait = false;
            return WaitForUserInactivity(minutesIdle, maxMinutesToWait, ref endWait);
        }

        /// <summary>
        /// Checks once a minute, up to maxMinutesToWait times, whether the user has been idle for
        /// minutesIdle minutes. Returns true when idle, or when endWait is found set at a check;
        /// endWait is read through the ref each time, so a change made during a sleep is seen up to
        /// a minute later. Returns false when the checks run out or on an exception. Example:
        /// minutesIdle 5 and max 30 ask for 300 idle seconds on each of up to 30 checks.
        /// </summary>
        public bool WaitForUserInactivity(int minutesIdle, int maxMinutesToWait, ref bool endWait)
        {
            const int secondsPerSleepInterval = 60;
            string reason = $"Waiting for a user inactivity time of {minutesIdle} minutes to minimize interruption to your work. (Will wait up to {maxMinutesToWait} minutes.)";
            try
            {
                ClientAppLogging.Log(reason);
                int waited = maxMinutesToWait;
                // Each pass first tests idleness, with secondsPerSleepInterval doubling as the
                // seconds in a minute, then tests endWait, and only then sleeps one interval.
                for (; waited > 0; waited--)        // Count down from max minutes
                {
                    // if the user has been idle for minutesIdle minutes
                    if (WindowsActivity.hasBeenIdleForLongerThan((long)(minutesIdle * secondsPerSleepInterval))) 
                    {
                        ClientAppLogging.Log($"User has been inactive for {minutesIdle} minutes.");
                        return true;
                    }

                    // give the UI to be canceled if the user clicks the 'Continue Now' but only count down 
                    if(endWait)
                    {
                        ClientAppLogging.Log("User inactvity wait was interrupted.");
                        return true;
                    }

                    // Otherwise we wait a interval and check again
                    Thread.Sleep(secondsPerSleepInterval * 1000);
                }

                // After a full countdown waited is 0, so this equals maxMinutesToWait.
                int waitedMinutes = maxMinutesToWait - waited;
                ClientAppLogging.Log($"User has not been inactive for {minutesIdle} minutes during that past {waitedMinutes} minutes. {(endWait ? " User ended wait by clicking CYDATIA Menu" : "")}");
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception waiting for inactivity. Will not wait.", ex, TraceEventType.Error, (int)ClientError.InactivityWaitException);
            }
            return false;
        }

        public string AppVersionWithOutlookBitness(string appVersion)
        {
            if (!string.IsNullOrEmpty(appVersion) && appVersion.Length > 2)
            {
                return appVersion.Substring(0, appVersion.Length - 2) + (OfficeHelper.Is64BitOutlook()? "64" : "32");
            }
            return appVersion;
        }

        /// <summary>
        /// The blob name is the tag, a hyphen, then the file name without its directory: tag
        /// 'user_PC_time' and a log file app.log give 'user_PC_time-app.log'.
        /// </summary>
        private string CreateBlobStoreFileName(string sourceLogFileName, string uniqueTag)
        {
            return string.Format("{0}-{1}", uniqueTag, Path.GetFileName(sourceLogFileName));
        }

        /// <summary>
        /// Deletes the files directly inside the 'Outlook Logging' folder under tempFolderPath one
        /// at a time, so a locked file is logged and skipped without stopping the rest. Subfolders
        /// are left in place. When the folder does not exist, the method logs an error and returns.
        /// </summary>
        public void DeleteExistingOutlookLogs(string tempFolderPath, string currentBravoTroUser)
        {
            // delete all existing logfiles
            var tempOutlookLogFolder = Path.Combine(tempFolderPath, "Outlook Logging");
            if (!Directory.Exists(tempOutlookLogFolder))
            {
                ClientAppLogging.Log("Temp Log folder " + tempOutlookLogFolder + " does not exist", TraceEventType.Error, UnclassifiedErrorCode);
                return;
            }
            var tempFolder = new DirectoryInfo(tempOutlookLogFolder);
            foreach (FileInfo f in tempFolder.GetFiles())
            {
                try
                {
                    f.Delete();
                    ClientAppLogging.Log("Deleted existing log file " + f.FullName, TraceEventType.Information, UnclassifiedErrorCode);
                }
                catch
                {
                    ClientAppLogging.Log("Failed to delete existing log file " + f.FullName, TraceEventType.Warning, UnclassifiedErrorCode);
                }
            }
        }

        /// <summary>
        /// Uploads Outlook's logs from the user's Temp folder: olkdisc.log if present, then each
        /// file in its 'Outlook Logging' subfolder. Blob names start with 'Outlook_Logs/' and a tag
        /// made of the user name or 'UserNameUnknown', the machine name and the UTC time to the
        /// minute. The result is successful even when both folders are absent and nothing was
        /// uploaded; Status lists the uploaded names.
        /// </summary>
        public ActionResult RetrieveOutlookLogs(string currentUserLocalAppData, string currentBravoTroUser)
        {
            string uniqueTag = string.Empty;
            var nowString = string.Format("{0:yyyyMMddHHmm} UTC", DateTime.UtcNow);
            
            const string baseFolder = "Outlook_Logs/";
            
            // name the uploaded logs
            if (string.IsNullOrEmpty(currentBravoTroUser))
            {
                uniqueTag = "UserNameUnknown_" + System.Environment.MachineName + "_" + nowString;
            }
            else
            {
                uniqueTag = currentBravoTroUser + "_" + System.Environment.MachineName + "_" + nowString;
            }

            uniqueTag = Util.ReplaceInvalidFilenameChars(uniqueTag);
            // The folder prefix is added after ReplaceInvalidFilenameChars, so its '/' is not
            // passed through that replacement.
            uniqueTag = baseFolder + uniqueTag;
            var listOfFileNames = new StringBuilder();
            var result = new ActionResult();
            try
            {
                ClientAppLogging.Log("RetrieveOutlookLogs");


                BlobHelper helper = new BlobHelper();

                var tempFolder = Path.Combine(currentUserLocalAppData, "Temp");
                if (!Directory.Exists(tempFolder))
                {
                    ClientAppLogging.Log("Temp Log folder " + tempFolder + " does not exist", TraceEventType.Error, UnclassifiedErrorCode);

                }
                else
                {
                    // upload the master outlook log
                    var logFile = Path.Combine(tempFolder, "olkdisc.log");
                    if (File.Exists(logFile))
                    {
                        SafeUploadFile(helper, logFile, uniqueTag, ref listOfFileNames, "Log.", "uploads");
                    }
                }

                // upload the scenario 72 outlook log

                var outlookLogFolder = Path.Combine(tempFolder, "Outlook Logging");

                // tempFolder is assigned even when Temp does not exist, so this check then fails
                // too and is logged.
                if (!Directory.Exists(outlookLogFolder))
                {
                    ClientAppLogging.Log("Application Log Folder " + outlookLogFolder + " does not exist", TraceEventType.Error, UnclassifiedErrorCode);
                }
                else
                {
                    var outlookFolder = new DirectoryInfo(outlookLogFolder);

                    foreach (FileInfo f in outlookFolder.GetFiles())
                    {
                        // SafeUploadFile throws when its second attempt fails; this per-file catch
                        // logs it and moves on to the next file.
                        try
                        {
                            var logFile = Path.Combine(outlookLogFolder, f.Name);
                            SafeUploadFile(helper, logFile, uniqueTag, ref listOfFileNames, preface: "Log.", baseFolder: "uploads");
                        }
                        catch
                        {
                            ClientAppLogging.Log("Failed to upload log " + f.Name, TraceEventType.Error, UnclassifiedErrorCode);
                        }

                    }
                }
                result.Successful = true;
                result.Information = new ActionInformation { Status = string.Format("Outlook Logs Retrieved {0}", listOfFileNames) };
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Outlook Log Retrieval Exception", ex, TraceEventType.Error, (int)ClientError.LogRetrievalError);
                result.Successful = false;
                result.Exception = ex;
                result.Information = new ActionInformation { Status = "Outlook Log Retrieval Exception", Exception = ex.Message };
            }
            return result;
        }

        /// <summary>
        /// Uploads .log files from the service log folder and from the app folder under local app
        /// data, then uploads and deletes the app folder's .dat files, using the given prefix and
        /// base folder. logLevel 2 also runs RetrieveOutlookLogs and appends its status. An
        /// exception from a .log upload ends the whole retrieval in the outer catch, giving an
        /// unsuccessful result marked as possibly incomplete; .dat failures are caught separately
        /// and the method still succeeds.
        /// </summary>
        public ActionResult RetrieveLogs(string currentUserLocalAppData, string currentBravoTroUser, string prefix, string baseFolder = "uploads", int logLevel = 0)
        {

            var bravotroAppFolder = Path.Combine(currentUserLocalAppData, ApplicationConstants.CYDATIAFolderPath);

            string uniqueTag = currentBravoTroUser;
            var currentDateTime = string.Format("{0:yyyyMMddHHmm} UTC", DateTime.UtcNow);
            

            if (string.IsNullOrEmpty(uniqueTag))
            {
                uniqueTag = "UserNameUnknown_" + System.Environment.MachineName + "_" + currentDateTime;
            }
            else
            {
                uniqueTag = uniqueTag + "_" + System.Environment.MachineName + "_" + currentDateTime;
            }

            uniqueTag = Util.ReplaceInvalidFilenameChars(uniqueTag);

            var listOfFileNames = new StringBuilder();
            var result = new ActionResult();
            try
            {
                ClientAppLogging.Log("RetrieveLogs");

                BlobHelper helper = new BlobHelper();

                // The service log folder comes from a constant path, not from
                // currentUserLocalAppData.
                var systemFolder = ApplicationConstants.LocalFiles.LogFileService.FilePath;

                if (!Directory.Exists(systemFolder))
                {
                    ClientAppLogging.Log("Service Log folder " + systemFolder + " does not exist", TraceEventType.Error, UnclassifiedErrorCode);

                }
                else
                {
                    var systemLog = new DirectoryInfo(systemFolder);
                    var logs = systemLog.GetFiles("*.log");
                    foreach (FileInfo f in logs)
                    {
                        var logFile = Path.Combine(systemFolder, f.Name);
                        SafeUploadFile(helper, logFile, uniqueTag, ref listOfFileNames, preface: prefix, baseFolder: baseFolder);
                    }
                }

                // upload bravotro user folder logs

                if (!string.IsNullOrEmpty(bravotroAppFolder) && bravotroAppFolder != systemFolder)
                {
                    if (!Directory.Exists(bravotroAppFolder))
                    {
                        ClientAppLogging.Log("Application Log Folder " + bravotroAppFolder + " does not exist", TraceEventType.Error, UnclassifiedErrorCode);
                    }
                    else
                    {
                        var bravotroFolder = new DirectoryInfo(bravotroAppFolder);

                        foreach (FileInfo f in bravotroFolder.GetFiles("*.log"))
                        {
                            var logFile = Path.Combine(bravotroAppFolder, f.Name);
                            SafeUploadFile(helper, logFile, uniqueTag, ref listOfFileNames, preface: prefix, baseFolder: baseFolder);
                        }
                    }
                }
                else
                {
                    // Reached when the app folder path is empty or equals the service folder,
                    // whose logs were already uploaded above, so nothing is sent twice.
                    ClientAppLogging.Log("Application Log Folder " + bravotroAppFolder + " is the same as the System Log Folder", TraceEventType.Error, UnclassifiedErrorCode);
                }

                // upload dat files
                try
                {
                    if (!string.IsNullOrEmpty(bravotroAppFolder))
                    {
                        var dataFiles = Directory.GetFiles(bravotroAppFolder, "*.dat");
                        foreach (string f in dataFiles)
                        {
                            SafeUploadFile(helper, f, uniqueTag, ref listOfFileNames, preface: prefix, baseFolder: baseFolder);
                        }
                        // if successful - delete files
                        bool deletedSomething = false;
                        // Deletion runs only after every .dat upload call has returned; if one
                        // throws, control jumps to the catch below and no .dat file is deleted. A
                        // file that cannot be deleted is logged and the rest are still tried.
                        foreach (string f in dataFiles)
                        {
                            try
                            {
                                File.Delete(f);
                                deletedSomething = true;
                            }
                            catch
                            {
                                ClientAppLogging.Log("Failed to delete file dat file", TraceEventType.Verbose, (int)ClientError.LogRetrievalError);
                            }
                        }
                        if (deletedSomething)
                        {
                            ClientAppLogging.Log("Deleted dat files after upload", TraceEventType.Verbose);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Debug.Dat Log Retrieval Exception", ex, TraceEventType.Error, (int)ClientError.LogRetrievalError);
                }

                string info = string.Format("Logs Retrieved {0} {1}", Environment.NewLine, listOfFileNames);

                // RetrieveOutlookLogs sets Information on both its success and exception paths, so
                // Status can be read here whenever it returns.
                if (logLevel == 2)
                {
                    var outlookResult = RetrieveOutlookLogs(currentUserLocalAppData, currentBravoTroUser);
                    info = info + " " + outlookResult.Information.Status;
                }

                result.Successful = true;
                result.Information = new ActionInformation { Status = info ?? "" };

            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Log Retrieval Exception", ex, TraceEventType.Error, (int)ClientError.LogRetrievalError);
                result.Successful = false;
                result.Exception = ex;
                result.Information = new ActionInformation { Status = "Log Retrieval May be Incomplete", Exception = ex.Message };
            }
            return result;
        }

        /// <summary>
        /// Returns true and writes the patch number into patchRequired only when the OS name
        /// contains 'Windows 7', the framework file exists, and its last write time is before the
        /// fixed cutoff. Otherwise, including on an exception, patchRequired is left as passed and
        /// false is returned.
        /// </summary>
        public bool DoesWindowsRequirePatches(ref string patchRequired)
        {
            try
            {
                if (MachineHelper.CurrentOSString.Contains("Windows 7") && File.Exists(DotNetFile) && File.GetLastWriteTimeUtc(DotNetFile) < new DateTime(2015, 2, 12))
                {
                    patchRequired = DotNetFilePatchRequired;
                    return true;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception reading modification date on Windows 7 file: '{0}'", DotNetFile), ex, TraceEventType.Error, UnclassifiedErrorCode);

            }
            return false;
        }

        /// <summary>
        /// Runs ipconfig /flushdns hidden on a task and blocks on Result, so the caller waits until
        /// it finishes. Success is judged only from the captured output containing 'Successfully
        /// flushed'; an exception leaves the output empty, which yields false.
        /// </summary>
        public bool FlushDns()
        {
            var ret = Task<string>.Factory.StartNew(() =>
            {
                string standardOutput = string.Empty;
                try
                {
                    var ipconfigPath = System.IO.Path.Combine(System.Environment.SystemDirectory, "ipconfig.exe");

                    // Start the child process.
                    Process p = new Process();
                    // Redirect the output stream of the child process.
                    var psi = new ProcessStartInfo();
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    psi.FileName = ipconfigPath;
                    psi.Arguments = "/flushdns";
                    p.StartInfo = psi;
                    // Standard output is read to the end before WaitForExit because a child that
                    // fills the redirected pipe blocks on writing while the parent waits for it to
                    // exit.
                    p.Start();

                    // Do not wait for the child process to exit before connecting to Standard Output
                    standardOutput = p.StandardOutput.ReadToEnd();

                    // Wait for the child process to exit.
                    p.WaitForExit();

                    ClientAppLogging.Log("DNS has been flushed",TraceEventType.Information, UnclassifiedErrorCode);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception flushing dns", ex, TraceEventType.Error, UnclassifiedErrorCode);
                }
                return standardOutput;
            }).Result;
            return ret.Contains("Successfully flushed"); 
        }

        /// <summary>
        /// Moves the files in Outlook\16 and the *.xml files in Outlook into a fresh backup folder
        /// under Bravotro. Returns false if any of the three folders is missing or on an unexpected
        /// exception.
        /// </summary>
        public bool BackupOutlook16AndDelete()
        {
            try
            {
                var appRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var outlook = Path.Combine(appRoot, @"Microsoft\Outlook");
                var outlook16 = Path.Combine(outlook, @"16");
                
                var bravoTroRoot = Path.Combine(appRoot, @"Bravotro");
                var backupFolder = Path.Combine(bravoTroRoot, @"Outlook16Backup");


                // All three folders must exist; otherwise nothing is touched and false is
                // returned.
                if (Directory.Exists(outlook) && Directory.Exists(outlook16) && Directory.Exists(bravoTroRoot))
                {
                    // The backup folder is deleted and recreated so File.Copy, which does not
                    // overwrite, meets no names left from an earlier run; the previous backup is
                    // lost.
                    if (Directory.Exists(backupFolder))
                    {
                        ClientAppLogging.Log("Deleted existing " + backupFolder, TraceEventType.Verbose);
                        Directory.Delete(backupFolder, true);
                    }
                    Directory.CreateDirectory(backupFolder);
                    var outlook16Folder = new DirectoryInfo(outlook16);
                    // Only files directly in the 16 folder are copied. Each is copied before it is
                    // deleted, so a failed copy skips the delete for that file, and each failure
                    // is logged on its own.
                    foreach (FileInfo f in outlook16Folder.GetFiles())
                        try
                        {
                            File.Copy(f.FullName, Path.Combine(backupFolder, f.Name));
                            f.Delete();
                            ClientAppLogging.Log("Backedup and then deleted " + f.FullName, TraceEventType.Verbose);
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log("File failed to backup or delete " + f.FullName, ex, TraceEventType.Error, UnclassifiedErrorCode);
                        }

                    // The recursive delete then removes whatever remains in 16, including
                    // subfolders, which were not copied, and any file whose copy failed.
                    Directory.Delete(outlook16, true);


                    // look through the outlook folder for outlook.xml files
                    var xmlRecords = Directory.GetFiles(outlook, "*.xml");
                    // Top-level .xml files in the Outlook folder get the same copy-then-delete
                    // handling; one whose name matches a file already copied from 16 fails to
                    // copy, is logged and stays in place.
                    foreach (string s in xmlRecords)
                    {
                        FileInfo f = new FileInfo(s);
                        try
                        {
                            File.Copy(s, Path.Combine(backupFolder, f.Name));
                            Console.WriteLine("Copied " + s);
                            f.Delete();
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log("File failed to backup or delete " + f.FullName, ex, TraceEventType.Error, UnclassifiedErrorCode);
                        }
                    }
                    // true means the folders existed and the steps ran, even if some files failed
                    // to back up.
                    return true;
                }
                else
                {
                    ClientAppLogging.Log("Did not find folders", TraceEventType.Verbose);
                    return false;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("BackupOutlook16AndDelete failed",ex, TraceEventType.Error, UnclassifiedErrorCode);
                return false;
            }
        }

        /// <summary>
        /// Starts ipconfig with no arguments on a task and hands the task back, so the caller
        /// decides when to wait. The task's result is the full output text, or empty when starting
        /// or reading fails.
        /// </summary>
        public Task<string> GetDeviceDnsLookupInfo()
        {
            return Task<string>.Factory.StartNew(() =>
            {
                string standardOutput = string.Empty;
                try
                {
                    var ipconfigPath = System.IO.Path.Combine(System.Environment.SystemDirectory, "ipconfig.exe");

                    // Start the child process.
                    Process p = new Process
                    {
                        StartInfo = { UseShellExecute = false, RedirectStandardOutput = true, FileName = ipconfigPath }
                    };
                    p.Start();

                    // Do not wait for the child process to exit before connecting to Standard Output
                    standardOutput = p.StandardOutput.ReadToEnd();

                    // Wait for the child process to exit.
                    p.WaitForExit();
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception getting dns", ex, TraceEventType.Error, UnclassifiedErrorCode);
                }
                return standardOutput;
            });
        }

        /// <summary>
        /// Returns the hosts file under the system folder's drivers/etc, prefixed with a 'HOST
        /// File' line; any read failure is logged and gives an empty string.
        /// </summary>
        public string ReadHostFile()
        {
            string filecontents = string.Empty;
            try
            {
                var hostsFileContents = "HOST File " + System.Environment.NewLine + System.IO.File.ReadAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers/etc/hosts")) + System.Environment.NewLine;

                return hostsFileContents;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception reading host file", ex, TraceEventType.Error, UnclassifiedErrorCode);
            }
            return filecontents;
        }

        /// <summary>
        /// Uploads one file under the tagged blob name and lists it as the preface, '.', then that
        /// name. On an exception it logs and tries once more under a name tagged with a new GUID
        /// instead of uniqueTag, so any folder prefix in the tag is not kept. That retry is not
        /// added to the list, and an exception from it goes to the caller.
        /// </summary>
        private void SafeUploadFile(BlobHelper helper, string logfile, string uniqueTag, ref StringBuilder listOfFileNames, string preface = "Log.", string baseFolder = "uploads")
        {
            string file = CreateBlobStoreFileName(logfile, uniqueTag);
            try
            {
                helper.UploadFile(logfile, file, preface, baseFolder);
                listOfFileNames.AppendLine(preface + "." + file);
            }
            catch (Exception ex)
            {
                string alternateFileName = CreateBlobStoreFileName(logfile, Guid.NewGuid().ToString());
                ClientAppLogging.Log("Exception: Upload of '" + preface + file + "' to '" + baseFolder + "' failed due to: ", ex, TraceEventType.Error, UnclassifiedErrorCode);
                helper.UploadFile(logfile, alternateFileName, preface, baseFolder); // try one more time
            }
        }


        /// <summary>
        /// Directory of the assembly that contains this class, taken from its file location.
        /// </summary>
        public string BaseExecutableFolder()
        {
            var exeLocation = Assembly.GetExecutingAssembly().Location;
            return  Path.GetDirectoryName(exeLocation);
        }

        /// <summary>
        /// Fills machine, OS, user, app, CPU, memory and framework fields, then drive space and
        /// install date. The drive is the first character of localAppDataPath, or C when it is
        /// empty. Any exception is logged and stops filling, leaving the fields already set in
        /// place.
        /// </summary>
        public void AddMachineInfoToInventory(string localAppDataPath, ref PCInventory inventory)
        {
            try
            {
                inventory.Image = Environment.MachineName;
                inventory.SystemType = MachineHelper.CurrentOSBitness;
                inventory.OS = MachineHelper.CurrentOSString;
                inventory.UserName = Environment.UserName;
                inventory.RequestTime = DateTime.UtcNow;
                inventory.AppVersion = AppSettings.AppVersion;

                var cpu = MachineHelper.CPUInfo;
                inventory.CPUType = cpu.Architecture;
                inventory.CPUManufacturer = cpu.Manufacturer;
                inventory.MemorySize = MachineHelper.MemorySize;
                inventory.NETFrameworkVersion = RegistryHelper.NETFrameworkVersion;

                string driveLetter = "C";
                inventory.LocalAppDataPath = localAppDataPath;
                if (!string.IsNullOrEmpty(inventory.LocalAppDataPath))
                {
                    driveLetter = inventory.LocalAppDataPath.Substring(0, 1);
                }
                var driveSizeBytes = MachineHelper.GetDriveSpace(driveLetter);

                // A negative value from GetDriveSpace sets both fields to 0. Otherwise
                // DriveSpaceMB gets the value divided by 1000 and DriveSpaceKB the value itself,
                // capped at int.MaxValue - 1 when it is not below int.MaxValue: 5000000 gives
                // DriveSpaceMB 5000 and DriveSpaceKB 5000000.
                if (driveSizeBytes < 0)
                {
                    inventory.DriveSpaceKB = 0;
                    inventory.DriveSpaceMB = 0;
                }
                else
                {
                    inventory.DriveSpaceMB = driveSizeBytes / 1000;
                    if (driveSizeBytes < int.MaxValue)
                    {
                        inventory.DriveSpaceKB = (int)driveSizeBytes;
                    }
                    else
                    {
                        inventory.DriveSpaceKB = int.MaxValue - 1;
                    }
                }

                // The value is the creation time of the directory containing the assembly,
                // converted to UTC.
                DateTime lastWriteTime = System.IO.Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).CreationTime.ToUniversalTime();
                inventory.AppInstallationDate = lastWriteTime;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in AddMachineInfoToInventory", ex, TraceEventType.Error, (int)ClientError.CompilePCInventory);
            }
        }

        /// <summary>
        /// Sets SklqueryVersion to 'N/A' first, so that value stays when the extractor file does
        /// not exist or reading it throws early. When the file exists its product version is used,
        /// or empty when it has none; a zero-length file is logged and reported as the version
        /// followed by '|Length=0'.
        /// </summary>
        public void AddSklqueryVersiontoInventory(PCInventory inventory)
        {
            inventory.SklqueryVersion = "N/A";
            try
            {
                if (File.Exists(ExtractorProcess.extractorExecutablePath))
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(ExtractorProcess.extractorExecutablePath); 
                    inventory.SklqueryVersion = versionInfo.ProductVersion ?? "";
                    FileInfo fileInfo = new FileInfo(ExtractorProcess.extractorExecutablePath);
                    if (fileInfo.Length == 0)
                    {
                        ClientAppLogging.Log("Sklquery File Length is 0", TraceEventType.Warning);
                        inventory.SklqueryVersion = versionInfo.ProductVersion + @"|Length=0";
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in AddSklqueryVersiontoInventory", ex, TraceEventType.Error, (int)ClientError.CompilePCInventory);
            }
        }

        /// <summary>
        /// When DoesWindowsRequirePatches reports a patch, appends it to OS as ' [-number]' and
        /// replaces Notes with a patch message. PatchMissing is set only when the current user's UI
        /// language LCID equals the value tested here; other languages get the note without the
        /// flag.
        /// </summary>
        public void AddWindowsPatchInfoToInventory(PCInventory inventory)
        {
            string patchRequired = string.Empty;
            if (DoesWindowsRequirePatches(ref patchRequired))
            {
                inventory.OS = string.Format("{0} [-{1}]", inventory.OS, patchRequired);
                inventory.Notes = string.Format("Windows is missing required patch #{0}; ", patchRequired);
                if (OfficeHelper.GetUILanguageLCIDForCurrentUser().ToString() == "1041")
                {
                    inventory.PatchMissing = true;
                }
            }
        }

        /// <summary>
        /// Records whether the machine is on an Active Directory domain and, if it is, the domain
        /// name. Notes is then assigned the listing of non-Office 365 SCP URLs, replacing any Notes
        /// set earlier, such as the patch note from AddWindowsPatchInfoToInventory, so call order
        /// matters.
        /// </summary>
        public void AddActiveDirectoryInfoToInventory(PCInventory inventory, TraceEventType logType = TraceEventType.Verbose)
        {
            string adDomain = "";
            
            bool isActiveDirectoryDomain = ActiveDirectoryHelper.isActiveDirectoryDomain(ref adDomain, logType);
            inventory.ADDetected = isActiveDirectoryDomain;

            if (isActiveDirectoryDomain)
            {
                inventory.ADDomainName = adDomain;

                string fakeTenant = string.Empty;
                List<string> non365TargetURIs = new List<string>();
                ActiveDirectoryHelper.checkForNonOffice365SCPUrls(adDomain, ref fakeTenant, ref non365TargetURIs);

                inventory.Notes = ActiveDirectoryHelper.SCPUrlsToString(non365TargetURIs, fakeTenant);
            }

        }

        /// <summary>
        /// Exact, case-sensitive match against the issuer names from the root store, so the caller
        /// must pass the full distinguished name as the store formats it.
        /// </summary>
        public bool IsRootCertificatePresent(string issuerName)
        {
            return ListOfRootCertificates().Contains(issuerName);
        }

        /// <summary>
        /// Opens the Root store of the current user, the default location for this constructor,
        /// read-only, and collects each certificate's issuer name, storing empty for a null name.
        /// Duplicates are kept.
        /// </summary>
        public List<string> ListOfRootCertificates()
        {
            List<string> results = new List<string>();
            X509Store store = new X509Store(StoreName.Root);
            store.Open(OpenFlags.ReadOnly);
            var certs = store.Certificates.GetEnumerator();
            while (certs.MoveNext())
            {
                X509Certificate2 cert = certs.Current;
                results.Add(cert.IssuerName.Name ?? "");
            }
            return results;
        }

        /// <summary>
        /// Fills OutlookVersion and OfficeVersion, turning the marker values '0.0', '0.1' and '1.1'
        /// from OfficeHelper into labels. The three ref flags are written only when a real Outlook
        /// version is found, so callers should initialize them. For a supported version it checks
        /// for a missing patch and then the build minimum, appending to Notes for each; an
        /// unsupported version adds a note and raises OnUnsupportedOutlookFound.
        /// </summary>
        public void AddOutlookInfoToInventory(PCInventory inventory, string languageCode, ref bool RequiresPatch, ref bool RequiresServicePack, ref bool RequiresOutlook)
        {
            try
            {
                var outlookVersion = OfficeHelper.RefreshedOutlookVersion;
                if (!OfficeHelper.IsOutlookInstalled)
                {
                    inventory.OutlookVersion = "No Outlook";
                }
                else if (outlookVersion == "0.0")
                {
                    inventory.OutlookVersion = "Not Configured";
                }
                else if (outlookVersion == "0.1")
                {
                    inventory.OutlookVersion = "Not Compatible";
                }
                else if (outlookVersion == "1.1")
                {
                    inventory.OutlookVersion = "Undetermined";
                }
                else
                {
                    inventory.OutlookVersion = outlookVersion;
                    RequiresOutlook = !OfficeHelper.IsOutlookVersionAt2010OrHigher();
                    if (!RequiresOutlook)
                    {
                        string patchRequired = string.Empty;
                        if (OfficeHelper.IsPatchMissing(outlookVersion, ref patchRequired))
                        {
                            RequiresPatch = true;
                            inventory.PatchMissing = true;
                            inventory.Notes = inventory.Notes + "The following required Outlook patch is missing: " + patchRequired + "; ";
                        }

                        string reasonWhyNeedUpdate;
                        RequiresServicePack = DoesOutlookNeedUpdating(outlookVersion, out reasonWhyNeedUpdate);
                        if (RequiresServicePack)
                        {
                            inventory.Notes += reasonWhyNeedUpdate;
                        }
                    }
                    else
                    {
                        inventory.Notes = inventory.Notes + "Outlook version " + OfficeHelper.RefreshedOutlookVersion + " is not supported";
                        OnUnsupportedOutlookFound?.Invoke(null, new EventArgs());
                    }
                }

                // When Office has no version of its own, the Outlook version is used in its place
                // with bitness and language; for an Office value of '0.0' that happens only when
                // Outlook's is not '0.0' as well.
                var officeVersion = OfficeHelper.LastDeterminedOfficeVersion;
                if (string.IsNullOrEmpty(officeVersion))
                {
                    if (!string.IsNullOrEmpty(outlookVersion))
                    {
                        AddBitnessAndLanguageToInventory(inventory, outlookVersion, languageCode);
                    }
                    else
                    {
                        inventory.OfficeVersion = "No Office";
                    }
                }
                else if (officeVersion == "0.0")
                {
                    if (!string.IsNullOrEmpty(outlookVersion) && outlookVersion != "0.0")
                    {
                        AddBitnessAndLanguageToInventory(inventory, outlookVersion, languageCode);
                    }
                    else
                    {
                        inventory.OfficeVersion = "Not Configured";
                    }
                }
                else if (officeVersion == "0.1")
                {
                    inventory.OfficeVersion = "Not Compatible";
                }
                else if (officeVersion == "1.1")
                {
                    inventory.OfficeVersion = "Undetermined";
                }
                else
                {
                    AddBitnessAndLanguageToInventory(inventory, officeVersion, languageCode);
                }

                // Whenever the raw Office and Outlook strings differ, OfficeVersion becomes
                // 'OutlookVersion / OfficeVersion'. Example: Outlook '16.0.1', empty Office,
                // language '1033' and 64-bit Outlook first give '16.0.1 (64-bit)' from the Outlook
                // value, then, since the strings differ, '16.0.1 / 16.0.1 (64-bit)'.
                if (officeVersion != outlookVersion)
                {
                    inventory.OfficeVersion = inventory.OutlookVersion + " / " + inventory.OfficeVersion;
                }

            }
            catch (Exception ex)
            {
                ClientAppLogging.LogExceptionStack("Exception in CompileInventory.", ex, TraceEventType.Error, (int)ClientError.CompilePCInventory);
            }
        }

        /// <summary>
        /// Bitness always comes from Outlook, even when an Office version is passed in. Any
        /// language code other than '1033' is appended in brackets, and LanguageIDs is set in every
        /// case: '16.0.1' with code '2000' on 32-bit Outlook gives '16.0.1 (32-bit) [2000]'.
        /// </summary>
        private void AddBitnessAndLanguageToInventory(PCInventory inventory, string officeVersion, string languageCode)
        {
            string bitness = OfficeHelper.Is64BitOutlook() ? "(64-bit)" : "(32-bit)";
            inventory.OfficeVersion = officeVersion + " " + bitness;
            if (languageCode != "1033")
            {
                inventory.OfficeVersion += string.Format(" [{0}]", languageCode);
            }
            inventory.LanguageIDs = languageCode;

        }

        /// <summary>
        /// Parses the first space-separated token and compares its Build, the third component, with
        /// the minimums in MinVersionRequirements for majors 14, 15 and 16; major 12 is always
        /// unsupported. For major 16, a build of 6000 or more is also checked against the
        /// subscription minimum, and that reason overwrites the first when both apply. A
        /// two-component string has Build -1, below any positive minimum. A value that fails to
        /// parse is logged and returns false with the default reason.
        /// </summary>
        public bool DoesOutlookNeedUpdating(string outlook_version, out string reason)
        {
            bool result = false;
            reason = "Outlook version " + outlook_version + " is supported";

            try
            {
                var minVersions = new MinVersionRequirements();

                // Example: '16.0.7000.1000 extra' becomes version 16.0.7000.1000, so Build is
                // 7000.
                Version outlook_ver = new Version(outlook_version.Split(new char[] { ' ' })[0]);

                if (outlook_ver.Major == 12)
                {
                    reason = string.Format("Outlook {0} is Unsupported", outlook_ver.Major);
                    result = true;
                }

                if (outlook_ver.Major == 14)  // Outlook 2010
                {
                    if (outlook_ver.Build < minVersions.MinimumToWork2010)
                    {
                        reason = string.Format("Outlook version is Unsupported because {0} is below minimum required {1}", outlook_ver.Build, minVersions.MinimumToWork2010);
                        result = true;
                    }

                }

                if (outlook_ver.Major == 15) // Outlook 2013
                {
                    if (outlook_ver.Build < minVersions.MinimumToWork2013)
                    {
                        reason = string.Format("Outlook version is Unsupported because {0} is below minimum required {1}", outlook_ver.Build, minVersions.MinimumToWork2013);
                        result = true;
                    }

                }

                if (outlook_ver.Major == 16) // Outlook 2016
                {
                    if (outlook_ver.Build < minVersions.MinimumToWork2016Msi)
                    {
                        reason = string.Format("Outlook version is Unsupported because {0} is below minimum required {1} (msi)", outlook_ver.Build, minVersions.MinimumToWork2016Msi);
                        result = true;
                    }
                    if (outlook_ver.Build >= 6000 && outlook_ver.Build < minVersions.MinimumToWork2016Subscription) // seems build doesnt match install numbers assumed.
                    {
                        reason = string.Format("Outlook version is Unsupported because {0} is below minimum required {1} (subscription)", outlook_ver.Build, minVersions.MinimumToWork2016Subscription);
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception: DoesOutlookNeedUpdating. ", ex,TraceEventType.Error, (int)ClientError.VersionUnsetOutlook);
            }
            ClientAppLogging.Log(reason, result ? TraceEventType.Warning : TraceEventType.Verbose);

            return result;
        }

        /// <summary>
        /// Stops at the first problem and returns true: first a version that fails
        /// IsOutlookVersionAt2010OrHigher, then a build below minimum, then a missing patch. Later
        /// flags are not touched once an earlier check returns, and RequiresPatch is only ever set
        /// to true, so callers should start all three at false. Here the patch check follows the
        /// build check, the reverse of AddOutlookInfoToInventory, which runs both.
        /// </summary>
        public bool DoesOutlookRequirePatchesOrServicePack(ref bool RequiresOutlook, ref bool RequiresPatch, ref bool RequiresServicePack)
        {
            // Uses LastDeterminedOutlookVersion as it stands, whereas AddOutlookInfoToInventory
            // reads RefreshedOutlookVersion.
            string outlook_version = OfficeHelper.LastDeterminedOutlookVersion;
            RequiresOutlook = !OfficeHelper.IsOutlookVersionAt2010OrHigher();
            if (RequiresOutlook)
            {
                return true;
            }

            string reasonWhyNeedUpdate;
            RequiresServicePack = DoesOutlookNeedUpdating(outlook_version, out reasonWhyNeedUpdate);
            if (RequiresServicePack)
            {
                ClientAppLogging.Log("Needs update " + reasonWhyNeedUpdate, TraceEventType.Warning);
                return true;
            }

            string patchRequired = string.Empty;
            if (OfficeHelper.IsPatchMissing(outlook_version, ref patchRequired))
            {
                RequiresPatch = true;
                ClientAppLogging.Log("The following required Outlook patch is missing: " + patchRequired, TraceEventType.Warning);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Sets IsMapiHttpDisabled only to true, never back to false. The StringBuilder collects
        /// whatever OfficeHelper writes during the check and is included in the log if the check
        /// throws.
        /// </summary>
        public void AddMapiDisabledInfo(PCInventory inventory)
        {
            var world = new StringBuilder();
            try
            {
                if (OfficeHelper.IsMapiOverHttpDisabled(world))
                {
                    inventory.IsMapiHttpDisabled = true;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.LogExceptionStack(string.Format("Exception in AddMapiDisabledInfo. {0}", world), ex, TraceEventType.Error, (int)ClientError.CompilePCInventory);
            }
        }


        /// <summary>
        /// Splits the bundle's uninstall string at ' /uninstall': the part before it is run as the
        /// program, and the rest, starting at '/uninstall', becomes its arguments, so 'setup.exe
        /// /uninstall /quiet' runs 'setup.exe' with '/uninstall /quiet'. The result reflects
        /// whether the process started; the two-second wait's outcome is not checked, so the
        /// uninstall may still be running when this returns true.
        /// </summary>
        public bool UninstallBundle()
        {
            bool completed = false;
            var uninstallString = RegistryHelper.GetBundleUninstallString(BundleUpgradeCode);

            int uninstallIndex = uninstallString.IndexOf(" /uninstall");
            string command = uninstallString.Substring(0,uninstallIndex);
            string arguments = uninstallString.Substring(uninstallIndex+1);

            ClientAppLogging.Log(string.Format("Execute file: '{0}' parameters: '{1}'", command,arguments),TraceEventType.Verbose);
            Process babby = new Process { StartInfo = new ProcessStartInfo { FileName = command, WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = false, Arguments = arguments } };

            completed = babby.Start();
            if (!completed)
                ClientAppLogging.Log(string.Format("Execution failed> msiexec {0}.", arguments));
            else
            {
                try
                {
                    babby.WaitForExit(2000);    // wait up to 2 seconds for process to complete.
                    ClientAppLogging.Log(string.Format("Completed msiexec {0}.", arguments));
                }
                catch (Exception ex)
                {
                    completed = false;
                    ClientAppLogging.Log(string.Format("Exception waiting for msiexec {0}.", arguments), ex, TraceEventType.Error, UnclassifiedErrorCode);
                }
            }

            return completed;
        }
        /// <summary>
        /// Frames StorageHelper's listing of the folder between dashed lines under a 'Files in'
        /// heading; on any exception the returned text describes the failure instead of throwing.
        /// </summary>
        public string ListOfFilesInDirectory(string directoryPath)
        {
            try
            {
                StringBuilder buffer = new StringBuilder();
                buffer.AppendLine();
                buffer.AppendLine("----------------------------------------------------------------------");
                buffer.AppendFormat("Files in '{0}'", directoryPath);
                buffer.AppendLine();
                buffer.AppendLine("----------------------------------------------------------------------");
                StorageHelper.FolderListingWithSizes(directoryPath, buffer, true, true, true);
                buffer.AppendLine("----------------------------------------------------------------------");
                return buffer.ToString();
            }
            catch (Exception ex)
            {
                return string.Format("Exception listing contents of folder '{0}'", directoryPath) + ex.Message;
            }
        }

        /// <summary>
        /// Reads the system up-time counter, in seconds, as a TimeSpan; each read creates and
        /// disposes its own counter. The extra NextValue is needed because a new counter's first
        /// NextValue can return 0.
        /// </summary>
        public TimeSpan UpTime
        {
            get
            {
                using (var uptime = new PerformanceCounter("System", "System Up Time"))
                {
                    uptime.NextValue();       //Call this an extra time before reading its value
                    return TimeSpan.FromSeconds(uptime.NextValue());
                }
            }
        }

        /// <summary>
        /// The running processes whose names could be read. Under Mono a name is read from the live
        /// process, which fails for one that exits meanwhile.
        /// </summary>
        private static IEnumerable<Process> RunningProcesses()
        {
            // Process.GetProcesses runs once per call of this method, but the name test runs
            // lazily as callers enumerate the result.
            return Process.GetProcesses().Where(p =>
            {
                try
                {
                    return p.ProcessName != null;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Scans running processes for a name ending in '.scr' and stops at the first match. The
        /// result is written to _desktopStateTracker on every call, so each report that checks it
        /// also updates the shared state.
        /// </summary>
        public bool ScreenSaverIsActive()
        {
            bool screenSaverActive = false;
            // when a screensaver is running it usually terminates with the file extension of .scr
            var localByName = RunningProcesses();

            foreach (Process p in localByName)
            {
                if (p.ProcessName.EndsWith(@".scr"))
                {
                    screenSaverActive = true;
                    break;
                }
            }
            _desktopStateTracker.SetScreenSaverState(screenSaverActive);
            return screenSaverActive;
        }

        /// <summary>
        /// Treats the desktop as locked when a logonui process exists and no rdpclip process does,
        /// comparing names case-insensitively. Finding rdpclip ends the scan because the result is
        /// then false whatever else runs. Examples: logonui alone gives true; logonui with rdpclip,
        /// or neither process, gives false. The result is also written to _desktopStateTracker.
        /// </summary>
        public bool DesktopIsLocked()
        {
            bool logUIIsRunning = false;
            bool remoteClipRunning = false;

            // LogonUI.exe will be running on a locked desktop, but could be running (and does not exit) when as locked desktop is then unlocked - so checking for an RDPCLIP.EXE ensures that we are not on a remote desktop.
            var localByName = RunningProcesses();
            foreach(Process p in localByName)
            {
                if(!logUIIsRunning && p.ProcessName.Equals("logonui", StringComparison.InvariantCultureIgnoreCase))
                {
                    logUIIsRunning = true;
                }

                if (p.ProcessName.Equals("rdpclip", StringComparison.InvariantCultureIgnoreCase))
                {
                    remoteClipRunning = true;
                    break;
                }
            }

            var deskTopIsLocked = logUIIsRunning && !remoteClipRunning;

            _desktopStateTracker.SetLockedState(deskTopIsLocked);

            return deskTopIsLocked;
        }
        #endregion
    }
}
