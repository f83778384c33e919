/*
 * Runs a background loop that looks for three kinds of popup dialog and asks the communications
 * service to handle each one by its window name. StartWindowsAutomationLoop stores the
 * dependencies in static fields, records a start time and queues the loop on the thread pool.
 * StopWindowsAutomationLoop clears the run flag and start time under the same lock. The loop runs
 * only while the flag is set and the start time still matches the value it captured.
 */
#region Using

using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Automation;
using System;
using System.Threading;
using System.Collections.Generic;
using BravoTro.MigrationAssistant.WebServiceObjects;
using BravoTro.MigrationAssistant.Helpers.Automation.Dialogs;
using GALLANIX.RALDEZO.EventManagement;
using MigrationEngine;
using Common;

#endregion

namespace Outlook2016Migrator
{
    public class OutlookDialogHandling
    {
        #region Private Members

        /// <summary>
        /// Together with the start time below, this flag forms the loop's run token: the loop exits
        /// once the flag is cleared or the start time no longer matches.
        /// </summary>
        private static volatile bool _bRunAutomation;
        private static volatile bool _bAutomationCancelled;
        private static long _bRunAutomationStartTime;
        private static ConfigurationSettings configSettings;
        private static object _objAutomationLock = new object();
        private static IEventDispatcher _eventDispatcher;
        private static IAutomationHelper _automationHelper;
        private static ICommunications _communications;
        private static IDialogSearchHelper _dialogSearchHelper;
        #endregion

        /// <summary>
        /// The dependency fields are assigned before the lock check, so a call made while the loop
        /// is already running still replaces the objects that running loop reads.
        /// </summary>
        public static void StartWindowsAutomationLoop(ConfigurationSettings settings, IEventDispatcher eventDispatcher, IAutomationHelper automationHelper, ICommunications communications, IDialogSearchHelper dialogSearchHelper, bool catalogDisplay = false)
        {
            configSettings = settings;
            _eventDispatcher = eventDispatcher;
            _automationHelper = automationHelper;
            _communications = communications;
            _dialogSearchHelper = dialogSearchHelper;
            if (catalogDisplay)
            {
                List<string> curElements = _automationHelper.InitializeCurrentCollectionOfElements();
                ClientAppLogging.Log("Initialized SCREEN ELEMENTS BEFORE ACTION", System.Diagnostics.TraceEventType.Verbose);
            }
            lock (_objAutomationLock)
            {
                if (!_bRunAutomation)
                {
                    _bRunAutomationStartTime = DateTime.UtcNow.Ticks;

                    _bRunAutomation = true;
                    ClientAppLogging.Log("Start Automation Loop thread.");
                    ThreadPool.QueueUserWorkItem(WindowsAutomationLoop);
                    // This five-second sleep happens inside the lock, so the caller returns only
                    // after it, and a concurrent StopWindowsAutomationLoop waits for it.
                    Thread.Sleep(5000);
                }
                else
                {
                    ClientAppLogging.Log($"Attempt to {nameof(StartWindowsAutomationLoop)} when it is already running", System.Diagnostics.TraceEventType.Warning);
                }
            }
        }

        public static void StopWindowsAutomationLoop(bool logIfNotRunning = true)
        {
            lock (_objAutomationLock)
            {
                if (_bRunAutomation)
                {
                    _bRunAutomationStartTime = 0;

                    _bRunAutomation = false;
                    ClientAppLogging.Log("Stopping Automation Loop thread.");
                }
                else
                {
                    if (logIfNotRunning)
                    {
                        ClientAppLogging.Log($"Attempted to {nameof(StopWindowsAutomationLoop)} when it is not running", System.Diagnostics.TraceEventType.Warning);
                    }
                }
            }
        }

        private static void WindowsAutomationLoop(object o)
        {
            // These credentials feed only the log line, which records the password length, not its
            // value; each pass re-reads them from configSettings.
            var bFinalCheckRemember = configSettings.CheckRememberCredentialsCheckBox;
            var finalPassword = configSettings.Password365;
            ClientAppLogging.Log($"Begin automation effort to set password programmatically and close other dialogs. UserName: '{configSettings.UserName365}', L: {(string.IsNullOrEmpty(finalPassword) ? 0 : finalPassword.Length)} CheckRemember: '{(bFinalCheckRemember ? "Yes" : "No")}'", System.Diagnostics.TraceEventType.Verbose);
            _bAutomationCancelled = false;
            // This is the captured token: if Stop and then Start run while this loop sleeps, the
            // new start time differs from startAt, so this loop exits and only the new one
            // continues.
            long startAt = _bRunAutomationStartTime;
            ClientAppLogging.Log($"Starting automation loop...", System.Diagnostics.TraceEventType.Verbose);
            int count = 0;
            // totalCount starts at 1 and grows before the check, so the first pause comes before
            // the 9th forwarded dialog (totalCount 10) and then before every tenth after it: the
            // 19th, 29th and so on.
            int totalCount = 1;
            while (_bRunAutomation && startAt == _bRunAutomationStartTime)
            {
                count++;
                try
                {
                    foreach (IDialog dialog in _dialogSearchHelper.FindAndHandlePopupDialogs(configSettings.UserName365, configSettings.Password365))
                    {
                        // The comparison is by exact type, so subclasses of these three dialog
                        // types are not matched, and other dialogs in the result get no request
                        // here.
                        if (dialog.GetType() == typeof(MicrosoftSsoDialog) ||
                            dialog.GetType() == typeof(WorkOrSchoolDialog)
                            || dialog.GetType() == typeof(OutlookAccountsDialog)
                        )
                        {
                            totalCount++;
                            if ((totalCount % 10) == 0)
                            {
                                ClientAppLogging.Log($"Pausing Automation for 3 minutes after 10 failures to submit", System.Diagnostics.TraceEventType.Verbose);
                                // The run flag is not checked during this 180000 ms sleep, so a
                                // stop takes effect only after it, the rest of the pass and the
                                // five-second pause below.
                                Thread.Sleep(180000);

                            }
                            ClientAppLogging.Log("Handle " + dialog.Name + " using Win32 helper", System.Diagnostics.TraceEventType.Verbose);
                            _communications.SendHandleDialogRequest(new HandleDialogArgs() { WindowName = dialog.Name});

                        }
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log($"Exception occurred in Windows Automation.", ex, System.Diagnostics.TraceEventType.Error, 7575757);
                }
                if ((count % 10) == 0) ClientAppLogging.Log($"Automation loop completed {count} passes", System.Diagnostics.TraceEventType.Verbose);
                Thread.Sleep(5000);
            }
        }
    }
}
