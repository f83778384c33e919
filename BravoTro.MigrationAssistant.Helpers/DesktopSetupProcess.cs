/*
 * Locates a setup executable beside the running assembly, launches it and can wait for a setup
 * process to finish. start checks that the file exists, launches it with the given arguments and,
 * when asked to wait, polls getDesktopSetupProcess once a second for up to 20 seconds. The process
 * it waits on is found by name, not the Process object it launched. Problems are appended to the
 * caller's StringBuilder and logged, and each failure path returns false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class DesktopSetupProcess
    {
        /// <summary>
        /// Builds the folder of the executing assembly from its CodeBase URI. UnescapeDataString
        /// turns escapes such as %20 back into characters. Fragment is appended because UriBuilder
        /// splits any '#' in the path off into the fragment. The setup file name is then combined
        /// with that folder.
        /// </summary>
        public static string executablePath
        {
            get
            {
                var file = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                var uri = new UriBuilder(file);
                return Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path + uri.Fragment)), "desktopsetup_en.exe");
            }
        }

        /// <summary>
        /// Looks for the exact process name first. If there is none, it scans every running process
        /// for a name containing "365" (case-sensitive) and "desktop" (any case) and returns the
        /// first hit in enumeration order, or null. When several processes match the exact name,
        /// the first one is returned.
        /// </summary>
        public static Process getDesktopSetupProcess()
        {
            var processes = Process.GetProcessesByName("office365desktopsetup");

            if (processes.Length == 0)
            {
                Logging.ClientAppLogging.Log("Did not find office365desktopsetup process");
                var all_processes = Process.GetProcesses();
                foreach (var process in all_processes)
                {
                    if (process.ProcessName.Contains("365") && process.ProcessName.ToLower().Contains("desktop"))
                    {
                        Logging.ClientAppLogging.Log(String.Format("Found process {0}", process.ProcessName));
                        return process;
                    }
                }
                return null;
            }
            Logging.ClientAppLogging.Log(String.Format("Found office365desktopsetup process among {0}", processes.Length));
            return processes[0];
        }

        /// <summary>
        /// Checks only the exact process name, without the looser fallback match used by
        /// getDesktopSetupProcess.
        /// </summary>
        public static bool isDesktopSetupRunning ()
        {
            var processes = Process.GetProcessesByName("office365desktopsetup");

            if (processes.Length == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when waiting was requested and the named setup process was seen within
        /// the polling window. With waitUntilCompletion false the result is false even after a
        /// successful start, and "Could not start" is logged. hidden also turns off
        /// UseShellExecute.
        /// </summary>
        public static bool start (string arguments, ref StringBuilder sb, bool waitUntilCompletion=true, bool hidden=false)
        {
            try
            {
                if (!File.Exists(executablePath))
                {
                    sb.AppendLine("desktopsetup process cannot be started. It is not installed at " + executablePath);
                    Logging.ClientAppLogging.Log("desktopsetup process cannot be started. It is not installed at " + executablePath, TraceEventType.Error, 757457);
                    return false;
                }

                try
                {
                    Logging.ClientAppLogging.Log("Creating desktopsetup process " + executablePath);
                    Process p = new Process();

                    p.StartInfo = new ProcessStartInfo
                    {
                        FileName = executablePath,
                        WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                        UseShellExecute = !hidden,
                        Arguments = arguments
                    };
                    Logging.ClientAppLogging.Log("Starting desktopsetup now " + executablePath);

                    bool result = p.Start();
                    bool desktopsetupStarted = (false);
                
                    if (result && waitUntilCompletion)
                    {
                        Logging.ClientAppLogging.Log("Started desktopsetup now " + executablePath);
                        // Polls for up to 20 seconds. Once the named process appears, WaitForExit
                        // blocks with no timeout until it exits.
                        for (int j=0; j<20; j++)
                        {
                            Thread.Sleep(1000);
                            Process desktopsetupProcess = getDesktopSetupProcess();

                            if (desktopsetupProcess != null)
                            {
                                desktopsetupStarted = true;
                                Logging.ClientAppLogging.Log("Wait for DesktopSetup to close");
                                desktopsetupProcess.WaitForExit();
                                break;
                            }
                        }
                        if (desktopsetupStarted == false)
                        {
                            Logging.ClientAppLogging.Log("Never found Desktop Setup Process");
                        }
                    }
                    else
                    {
                        Logging.ClientAppLogging.Log("Could not start " + executablePath);
                    }

                    return desktopsetupStarted;
                }
                catch (Exception ex)
                {
                    sb.AppendLine("Exception attempting to start desktopsetup.exe. " + ex.Message);
                    Logging.ClientAppLogging.Log("Exception attempting to start desktopsetup.exe.", ex, TraceEventType.Error, 757575);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers the existence check and path resolution; the inner catch
                // covers creating and starting the process.
                sb.AppendLine("Exception in start_desktopsetup. " + ex.Message);
                Logging.ClientAppLogging.Log("Exception in start_desktopsetup: ", ex, TraceEventType.Error, 757457);
                return false;
            }
        }
    }
}
