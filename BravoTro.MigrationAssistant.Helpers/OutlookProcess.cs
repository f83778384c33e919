/*
 * Stops, starts and detects Outlook, and the Windows Search service and processes around it, by
 * looking up processes by name and polling. CloseOutlook repeats graceful closes through
 * closeProcess, waiting in five-second steps and optionally killing, until isOutlookOpen finds no
 * process or the attempt budget runs out. CloseWSearchService stops the search service through
 * ServiceHelper, then closes the helper processes and, if needed, kills them. openOutlook starts
 * Outlook only when none is running, adding a profile switch when the name passes the character
 * check. No state is kept between calls: every check re-reads the process list, so each result
 * reflects the moment of the call.
 */
using Microsoft.Win32;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class OutlookProcess
    {
        /// <summary>
        /// Profile names must be one or more letters, digits, underscores, dots, hyphens or at
        /// signs; openOutlook drops any other name, including an empty one, and starts Outlook
        /// without a profile switch.
        /// </summary>
        public const string regexProfileNameChars = @"^[_.\-@0-9A-Za-z]+$";

        /// <summary>
        /// Process.GetProcessesByName takes names without the extension, so this name is used for
        /// lookups; outlookExecutableName is the file name given to the shell when no install path
        /// comes back.
        /// </summary>
        private const string outlookProcessName = "outlook";
        private const string outlookExecutableName = "outlook.exe";
        private const string winHttpServiceName = "WinHttpAutoProxySvc";

        /// <summary>
        /// Helper processes that CloseWSearchService closes, and kills if they survive while
        /// Outlook is closed; each entry is looked up on its own.
        /// </summary>
        private static string[] outlookAssociatedProcessNames = new string[]{
            "ucmapi64"
            , "ucmapi"
            , "searchfilterhost.exe"
            , "searchindexer.exe"
            , "searchprotocolhost.exe"
            , "searchfilterhost"
            , "searchindexer"
            , "searchprotocolhost" };
        private const string windowsSearchServiceName = "WSearch";

        /// <summary>
        /// Closes Outlook
        /// </summary>
        /// <param name="killAfterWaitIfRunning"></param>
        /// <param name="secondsToWait"></param>
        /// <returns>true if outlook was found running</returns>
        public static bool CloseOutlook(bool killAfterWaitIfRunning = true, int secondsToWait = 35, int maxTimes = 3)
        {
            // Set on the first pass of the loop and returned as the only result; it says Outlook
            // was found running, not that it was closed.
            bool wasOutlookRunning = false;
            // One attempt is spent per outer pass, and a failed attempt ends the loop once the
            // budget is zero or below; maxTimes 3 allows three attempts, and any value of 1 or
            // less allows one.
            int maxClosingTimes = maxTimes;

            while (isOutlookOpen())
            {
                wasOutlookRunning = true;

                maxClosingTimes--;

                ClientAppLogging.Log("Closing Outlook Nicely", System.Diagnostics.TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                closeProcess(outlookProcessName);

                // Polls every five seconds and stops early once Outlook is gone, so the wait is
                // secondsToWait rounded up to a multiple of five: 35 gives at most seven sleeps, 7
                // gives two (10 s), and zero or a negative value skips waiting.
                int elapsedSeconds = 0;
                while (elapsedSeconds < secondsToWait)
                {
                    Thread.Sleep(5000);
                    elapsedSeconds += 5;
                    if (!isOutlookOpen())
                    {
                        break;
                    }
                }

                // Only the graceful path leaves here with a log; when Outlook vanishes after a
                // kill, the outer while condition ends the loop instead.
                if (!isOutlookOpen())
                {
                    ClientAppLogging.Log("Outlook is now closed.", System.Diagnostics.TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    break;
                }
                else
                {
                    // Without killing, the outer loop still repeats the graceful close until the
                    // budget below is spent.
                    if (killAfterWaitIfRunning)
                    {
                        ClientAppLogging.Log("Killing Outlook", System.Diagnostics.TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                        // With kill=true, closeProcess kills instances one at a time and
                        // re-queries; the same five-second polling then gives the killed process
                        // time to disappear before the next check.
                        closeProcess(outlookProcessName, true);
                        elapsedSeconds = 0;
                        while (elapsedSeconds < secondsToWait)
                        {
                            Thread.Sleep(5000);
                            elapsedSeconds += 5;
                            if (!isOutlookOpen())
                            {
                                break;
                            }
                        }
                    }

                    // After this error the method still returns true because Outlook had been
                    // running; callers must call isOutlookOpen to learn whether it is still up.
                    if(maxClosingTimes <= 0)
                    {
                        ClientAppLogging.Log("Outlook is not closed after " + maxTimes + " attempts to stop it", System.Diagnostics.TraceEventType.Error, (int)LogEventId.ClientAppLogWarning);
                        break;
                    }
                }
            }


            return wasOutlookRunning;
        }

        /// <summary>
        /// Close Windows Search Service
        /// </summary>
        /// <param name="killAfterWaitIfRunning"></param>
        /// <param name="secondsToWait"></param>
        /// <returns>true if the search service was running and got stopped</returns>
        public static bool CloseWSearchService(bool killAfterWaitIfRunning = true, int secondsToWait = 20)
        {
            // The timeout is converted to milliseconds (20 s gives 20000), and the service result,
            // not the process cleanup, is what the method returns.
            bool wasSearchServiceRunning = ServiceHelper.StopService(windowsSearchServiceName, secondsToWait * 1000);
            closeProcesses(outlookAssociatedProcessNames);
            // Forced kills happen only when Outlook itself is gone and at least one helper name
            // still has a live process; while Outlook is open, survivors are left running.
            if(!isOutlookOpen() && anyProcessesStillAlive(outlookAssociatedProcessNames))
            {
                foreach(string processName in outlookAssociatedProcessNames)
                {
                    closeProcess(processName, true);
                }
            }

            return wasSearchServiceRunning;
        }

        public static void RestartWSearchService(int secondsToWait = 20)
        {
            // Start is tried whatever the current state; a failure or timeout is logged inside
            // ServiceHelper and not reported here.
            ServiceHelper.StartService(windowsSearchServiceName, secondsToWait * 1000);
        }

        public static void RestartWinHttpProxyService()
        {
            // The service is restarted only if it is running, and each of the two waits gets 60 s.
            ServiceHelper.RestartServiceIfRunning(winHttpServiceName, 60000);
        }

        /// <summary>
        /// Closes running processes with the given name
        /// </summary>
        /// <param name="processName"></param>
        public static bool closeProcess(string processName, bool kill = false)
        {
            // Snapshot of all local processes with this name; an empty snapshot counts as success,
            // so true means either nothing was running or everything ended.
            Process[] processes = Process.GetProcessesByName(processName);

            if (processes.Length == 0)
            {
                return true;
            }

            if (kill)
            {
                ClientAppLogging.Log(string.Format("closeProcess: {0} Go for kill", processName), System.Diagnostics.TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                // Starts at the instance count and grows by one per pass, and the loop stops once
                // it passes 10: 3 instances allow at most 8 passes, and 10 or more allow one.
                int maxKillCount = processes.Length;
                while (processes.Length != 0)
                {
                    try
                    {
                        // Each pass kills only the last instance of the current snapshot; the
                        // snapshot is re-read after a one-second pause, which picks up instances
                        // that ended on their own or started meanwhile.
                        Process process = processes[processes.Length - 1];
                        ClientAppLogging.Log(string.Format("closeProcess: {0} killing", process.ProcessName), System.Diagnostics.TraceEventType.Verbose, (int)LogEventId.ClientAppLog);

                        process.Kill();

                        ClientAppLogging.Log(string.Format("closeProcess: {0} killed", process.ProcessName), System.Diagnostics.TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log(string.Format("Exception on closeProcess: {0} kill", processName), ex, System.Diagnostics.TraceEventType.Error, (int)LogEventId.ClientAppLog);
                        // An access-denied failure ends the loop at once; other exceptions are
                        // logged and the next pass tries again.
                        if(ex.ToString().ToLower().Contains("access is denied"))
                        {
                            break;
                        }
                    }

                    maxKillCount += 1;
                    if(maxKillCount > 10)
                    {
                        break;
                    }

                    Thread.Sleep(1000);
                    processes = Process.GetProcessesByName(processName);
                }

                // After either break the snapshot still holds at least one process, so the result
                // is false; true means the last re-query found none.
                return processes.Length == 0;
            }
            else
            {
                ClientAppLogging.Log(
                    "closeProcess: " + processes.Length + " instance(s) of " + processName + " running will now be terminated."
                    , System.Diagnostics.TraceEventType.Verbose, (int)LogEventId.ClientAppLog);

                // Each instance gets a close request to its main window, then two seconds, then
                // its Process object is released; Close frees the handle only, so an instance that
                // ignores the request keeps running.
                foreach (Process process in processes)
                {
                    try
                    {
                        ClientAppLogging.Log(string.Format("closeProcess: About to terminate process named: '{0}'", process.ProcessName), TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                        process.CloseMainWindow();

                        ClientAppLogging.Log(string.Format("closeProcess: {0} CloseMainWindow called", processName), TraceEventType.Verbose, (int)LogEventId.ClientAppLog);

                        Thread.Sleep(2000);

                        process.Close();
                        ClientAppLogging.Log(string.Format("closeProcess: {0} Close= called", processName), TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log(string.Format("closeProcess: {0} exception", processName), ex, TraceEventType.Warning, (int)LogEventId.ClientAppLog);
                    }
                }

                // The result comes from a fresh query one second after the last instance was
                // handled, so a process still shutting down then makes this return false.
                Thread.Sleep(1000);
                processes = Process.GetProcessesByName(processName);
                return processes.Length == 0;
            }

        }

        public static void killProcess(string processName)
        { 
            // Kills every instance in one pass without waiting or re-checking; a failure is
            // logged, the rest are still tried, and nothing reports whether they are gone.
            Process[] processes = Process.GetProcessesByName(processName);

            if (processes.Length == 0)
            {
                return;
            }

            if (processes.Length > 0)
            {
                foreach (Process process in processes)
                {
                    try
                    {
                        process.Kill();

                        ClientAppLogging.Log(string.Format("closeProcess: {0} killed", processName), System.Diagnostics.TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log(string.Format("killProcess: {0} exception", processName), ex, TraceEventType.Warning, (int)LogEventId.ClientAppLog);
                    }
                }
            }
        }

        /// <summary>
        /// Bulk process closing...
        /// </summary>
        /// <param name="processNames"></param>
        public static void closeProcesses(string[] processNames, bool kill = false)
        {
            // Results from closeProcess are discarded; callers use anyProcessesStillAlive to see
            // what survived.
            foreach (string processName in processNames)
            {
                closeProcess(processName, kill);
            }
        }

        /// <summary>
        /// Bulk process killing...
        /// </summary>
        /// <param name="processNames"></param>
        public static void killProcesses(string[] processNames, bool kill = false)
        {
            foreach (string processName in processNames)
            {
                killProcess(processName);
            }
        }

        public static bool anyProcessesStillAlive(string[] processNames)
        {
            // Stops at the first name with a live process; an empty array gives false.
            foreach (string processName in processNames)
            {
                if(Process.GetProcessesByName(processName).Length != 0)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Checks whether Outlook is running
        /// </summary>
        /// <returns>true if an Outlook process was found</returns>
        public static bool isOutlookOpen()
        {
            // Counts any local process with this name, so one that is still starting or shutting
            // down counts as open.
            Process[] outlookProcesses = Process.GetProcessesByName(outlookProcessName);
            
            if (outlookProcesses.Length == 0)
            {
                return false;
            }
             
            return true;
        }

        /// <summary>
        /// Opens Outlook.
        /// </summary>
        /// <returns>true if outlook is running</returns>
        public static bool openOutlook(bool minimized = false, string profileName = "")
        {
            try
            {
                if (isOutlookOpen())
                {
                    // Outlook is already running.
                    ClientAppLogging.Log("openOutlook: Outlook already running", TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    return true;
                }

                string outlookProfileNameArg = string.Empty;
                // A null name makes Regex.IsMatch throw, and the outer catch turns that into false
                // without starting Outlook.
                if (!Regex.IsMatch(profileName, regexProfileNameChars))
                {
                    // Note: Current UI and AD logic only ensure there are no spaces in profile name. Other invalid characters will crash outlook if passed.
                    ClientAppLogging.Log("openOutlook: Ignoring profile name '" + profileName + "' that has unacceptable character(s)", TraceEventType.Error, (int)LogEventId.ClientAppLog);
                }
                else
                {
                    // The pattern rules out quotes and spaces, so the name stays inside its quoted
                    // argument.
                    outlookProfileNameArg = "/profile \"" + profileName + "\"";
                }

                // When a path comes back, Outlook is started from it directly, and shell execute
                // is used only for a minimized start.
                string outlookPath = OfficeHelper.PathToOutlook();

               if (!string.IsNullOrEmpty(outlookPath))
                {
                    // Use the Outlook Path found in registry with additional ability to profileName to open.
                    Process oProcess = new Process();
                    oProcess.StartInfo = new ProcessStartInfo()
                    {
                        FileName = outlookPath,
                        WindowStyle = minimized ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal,
                        UseShellExecute = minimized,
                        Arguments = outlookProfileNameArg
                    };

                    ClientAppLogging.Log(string.Format("openOutlook: outlook is closed, to start using the Registry path: {0}.", outlookPath), TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    oProcess.Start();
                }
                else
                {
                    // Didn't find the outlook path in registry, try PATH environment for starting outlook.
                    Process oProcess = new Process();
                    oProcess.StartInfo = new ProcessStartInfo()
                    {
                        FileName = outlookExecutableName,
                        WindowStyle = minimized ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal,
                        UseShellExecute = true,
                        Arguments = outlookProfileNameArg
                    };

                    ClientAppLogging.Log(string.Format("openOutlook: outlook is closed, start {0} using Shell because Outlook path was not found in registry.", outlookExecutableName), TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    oProcess.Start();
                }

                // Checked right after Start with no wait, so the result only says whether a
                // process with this name exists at that instant.
                if (!isOutlookOpen())
                {
                    ClientAppLogging.Log("openOutlook: Outlook didn't start as expected.", TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    return false;
                }
                else
                {
                    ClientAppLogging.Log("openOutlook: Outlook is running now.", TraceEventType.Verbose, (int)LogEventId.ClientAppLog);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed Start, is logged and ends in false.
                ClientAppLogging.Log("Exception in openOutlook: ", ex, System.Diagnostics.TraceEventType.Error, (int)LogEventId.ClientAppLogFailedToCompleteAction);
            }
            return false;
        }
    }
}
