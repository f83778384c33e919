/*
 * Checks, starts and stops a helper executable whose path comes from
 * ProcessHelper.MAPI32HelperPath. A ProcessHelper built from the configured process name and that
 * path reports whether the helper is running and closes it. startMAPI32Helper returns true without
 * launching when the helper is already running, and false when the file is missing or launching
 * throws. Messages go to the caller's StringBuilder and to the log. On failure paths, and when a
 * stop finds nothing running, recent application crash and antivirus events are recorded through
 * EventLogHelper, passing 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System.Text;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class MAPI32HelperProcess
    {
        public static string MAPI32HelperPath
        {
            get 
            {
                return ProcessHelper.MAPI32HelperPath;
            }
        }

        /// <summary>
        /// File.Exists returns false rather than throwing for a missing or invalid path. The catch
        /// covers exceptions raised while resolving the path through ProcessHelper.
        /// </summary>
        public static bool isMAPI32HelperInstalled()
        {
            try
            {
                return File.Exists(MAPI32HelperPath);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in isMAPI32HelperInstalled", ex);
            }
            return false;
        }

        /// <summary>
        /// A new ProcessHelper is built on every call, so nothing is cached between checks.
        /// </summary>
        public static bool isMAPI32HelperRunning()
        {
            ProcessHelper processHelperMAPI32Helper = new ProcessHelper(ApplicationConstants.ProcessNameMAPI32Helper, MAPI32HelperPath);
            return processHelperMAPI32Helper.IsRunning;
        }

        /// <summary>
        /// Calls StopWithClose only when the helper is running. Otherwise it logs and records
        /// recent crash and antivirus events.
        /// </summary>
        public static void stopMAPI32Helper()
        {
            ProcessHelper processHelperMAPI32Helper = new ProcessHelper(ApplicationConstants.ProcessNameMAPI32Helper, MAPI32HelperPath);
            if (processHelperMAPI32Helper.IsRunning)
            {
                ClientAppLogging.Log("Close MAPI32Helper Process.", TraceEventType.Verbose);
                processHelperMAPI32Helper.StopWithClose();
            }
            else
            {
                ClientAppLogging.Log("MAPI32Helper Process is not running. ", TraceEventType.Verbose);
                EventLogHelper.LogRecentAppCrashAndAntivirusEvents("Application", 2);
            }
        }

        /// <summary>
        /// sb is passed by ref but is only appended to. The running check comes before the file
        /// check, so an already-running helper yields true even if the file is no longer at the
        /// path.
        /// </summary>
        public static bool startMAPI32Helper(ref StringBuilder sb, bool hidden = true)
        {
            try
            {
                String processPath = ProcessHelper.MAPI32HelperPath;

                ProcessHelper processHelperMAPI32Helper = new ProcessHelper(ApplicationConstants.ProcessNameMAPI32Helper, ProcessHelper.MAPI32HelperPath);
                if (processHelperMAPI32Helper.IsRunning)
                {
                    sb.AppendLine("MAPI32Helper Process is already running");
                    ClientAppLogging.Log("MAPI32Helper Process is already running. ", TraceEventType.Verbose);

                    return true;
                }

                if (!File.Exists(processPath))
                {
                    sb.AppendLine("MAPI32Helper Process cannot be started. It is not installed at " + processPath);
                    ClientAppLogging.Log("MAPI32Helper Process cannot be started. It is not installed at " + processPath, TraceEventType.Error, 757457);
                    EventLogHelper.LogRecentAppCrashAndAntivirusEvents("Application", 2);
                    return false;
                }

                try
                {
                    ClientAppLogging.Log("Creating MAPI32HelperProcess", TraceEventType.Verbose);
                    Process p = new Process();

                    // UseShellExecute is false, so the file is started directly. CreateNoWindow
                    // and the Hidden style both follow hidden, which defaults to true.
                    p.StartInfo = new ProcessStartInfo
                    {
                        FileName = MAPI32HelperPath,
                        // CreateNoWindow should be true if WindowStyle is Hidden
                        CreateNoWindow = hidden,
                        WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                        UseShellExecute = false,
                        Arguments = ""
                    };

                    bool result = p.Start();
                    string statusMessage = String.Format("MAPI32Helper {0}", result ? "started" : "did not start");
                    sb.AppendLine(statusMessage);
                    ClientAppLogging.Log(statusMessage, TraceEventType.Verbose);

                    // Returns Process.Start's result; the helper is not waited on.
                    return result;
                }
                catch (Exception ex)
                {
                    sb.AppendLine("Exception attempting to start MAPI32Helper.exe. " + ex.Message);
                    ClientAppLogging.Log("Exception attempting to start MAPI32Helper.exe.", ex, TraceEventType.Error, 757575);
                    EventLogHelper.LogRecentAppCrashAndAntivirusEvents("Application", 2);
                    return false;
                }

            }
            catch (Exception ex)
            {
                sb.AppendLine("Exception in startMAPI32Helper. " + ex.Message);
                ClientAppLogging.Log("Exception in startMAPI32Helper: ", ex, TraceEventType.Error, 757457);
                EventLogHelper.LogRecentAppCrashAndAntivirusEvents("Application", 2);
                return false;
            }
        }
    }
}
