/*
 * Implements the profile and setup actions of ClientActions: repairing, creating and reverting the
 * Outlook profile, a pre-migration check, sign-out and sign-in prompts, and autodiscover and
 * Office registry changes handed to the service. Each action builds an ActionResult that starts
 * unsuccessful with a placeholder status, then fills Status from a discreetError string that
 * collects engine, validation and exception messages. Repair runs in two stages: RepairProfile
 * gathers settings, credentials and autodiscover data and waits for user inactivity, then
 * PerformProfileRepairAction calls the migration engine under an activity-hung timer. Revert,
 * repair and creation send an IssueReport through _clientOperations for every outcome, and most
 * actions catch exceptions and return them as a failed result.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using GALLANIX.RALDEZO.EventManagement;
using MigrationEngine;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace SelleNo
{
    public partial class ClientActions : IClientActions
    {
        /// <summary>
        /// This action is the equivalent of using Outlook's Account Settings -> Repair command. Requires an extended wait prior 
        /// to running because desktop is likely to be frozen when running. 
        /// </summary>
        private ActionResult RepairProfile(SetupProfileData setupProfileData)
        {
            // The result starts as a failure with status "unknown", so every early return below
            // reports failure unless a later step replaces the result.
            var result = new ActionResult();
            result.Successful = false;
            var discreetError = "unknown";
            result.Information = new ActionInformation() { Status = discreetError };

            // Set by the credential check; when true, a failed repair reports discreetError in
            // place of the engine's status rather than appending it.
            bool useDetailedErrorInformation = false;

            ClientAppLogging.Log($"Update Migration Settings before repairing profile.", TraceEventType.Verbose);
            // Pushes the user's migration settings through _clientOperations first; the returned
            // client data supplies the ConfigurationSettings used for the rest of the repair and
            // is saved back later if autodiscover fills in missing values.
            var clientData = _clientOperations.UpdateMigrationSettings(setupProfileData.UserMigrationSettings, null);
            var configurationSettings = clientData.MigrationSettings.ConfigurationSettings;

            // Without configuration settings there is no profile name, server or proxy to repair
            // with, so the action fails here with that message as its status.
            if (configurationSettings == null)
            {
                ClientAppLogging.Log("SetupProfileAction has no config configurationsSettings", TraceEventType.Error, 1000076);
                discreetError = "SetupProfileAction has no config configurationsSettings";
                ClientAppLogging.Log(discreetError, TraceEventType.Verbose);
                result.Information = new ActionInformation() { Status = discreetError };
                return result;
            }
            int passwordSource = 0;
            string tmpPassword = string.Empty;
            // A failed validation stops the repair only when no password came back in tmpPassword.
            // If validation fails but a password was acquired, the repair continues and
            // discreetError keeps the validation message for the final status.
            if (!ValidateExistingOrAcquiredPassword(ref discreetError, ref useDetailedErrorInformation, clientData, ref passwordSource, out tmpPassword))
            {
                if (string.IsNullOrEmpty(tmpPassword))
                {
                    discreetError = $"Profile repair cannot proceed without credentials. {discreetError}";
                    result.Information = new ActionInformation() { Status = discreetError };
                    return result;
                }
            }

            // Either autodiscover value being empty triggers a fresh lookup; for example,
            // ServerURL set but ProxyServer empty still goes to the lookup.
            if (String.IsNullOrEmpty(configurationSettings.ServerURL) || String.IsNullOrEmpty(configurationSettings.ProxyServer))
            {
                ClientAppLogging.Log($"Get autodiscover info before repairing profile since the values are empty", TraceEventType.Verbose);
                var wasModified = false;
                // The lookup replaces result and may fill configurationSettings in place,
                // reporting that through wasModified.
                result = _clientOperations.GetCurrentAutodiscoverInformation(configurationSettings, ref wasModified);
                // Only a successful lookup that also modified the settings lets the repair go on,
                // after the client data is persisted through its StoreData form. A failed lookup,
                // or a successful one that changed nothing, returns a failure.
                if (result.Successful && wasModified)
                {
                    ((StoreData)clientData).SaveDataToFile();
                }
                else
                {
                    ClientAppLogging.Log($"Can't perform Repair Profile action without autodiscover info from config {configurationSettings.ServerURL},{configurationSettings.ProxyServer}", TraceEventType.Verbose);
                    // Possible the desktop session was not provided the PowerShell VM this is executing on, so it can't get autodiscover info
                    result = new ActionResult() { Successful = false, Information = new ActionInformation() { Status = "Failed to get autodiscover information" } };
                    return result;
                }
            }

            ClientAppLogging.Log($"Perform Repair Profile action - use autodiscover info from config {configurationSettings.ServerURL},{configurationSettings.ProxyServer}", TraceEventType.Verbose);

            // EndIdleWait is reset before the wait and passed by reference, so the wait starts
            // fresh and code elsewhere in App can end it by setting the flag.
            App.EndIdleWait = false;
            // The returned flag is only logged; the repair runs whichever way the wait ended.
            var logOffDidTimeout = _clientOperations.WaitForUserInactivity(ref App.EndIdleWait);
            ClientAppLogging.Log($"WaitForInactivity {(logOffDidTimeout ? "ended" : "timed out")}. Proceed to repair profile.", TraceEventType.Verbose);
            // The hung-activity timer brackets only the engine call: it is started just before it
            // and stopped right after it returns.
            StartActivityHungTimer(5, 15, 15, "RepairProfile");
            result = PerformProfileRepairAction(configurationSettings);
            StopActivityHungTimer();

            // On failure, the credential message collected earlier is merged into the engine
            // status. For example, engine status "Repair failed" with discreetError "unknown"
            // becomes "Repair failed Additional information: unknown".
            if (!result.Successful && !String.IsNullOrEmpty(discreetError) && result.Information != null && result.Information.Status != null)
            {
                if (useDetailedErrorInformation)
                {
                    result.Information.Status = discreetError;
                }
                else
                {
                    result.Information.Status += " Additional information: " + discreetError;
                }
            }

            return result;
        }

        /// <summary>
        /// Makes the profile recorded as the previous one the Outlook default again and, when that
        /// changed the default, closes Outlook and reopens it minimized. Every branch, including
        /// the exception path, sends an IssueReport describing the outcome.
        /// </summary>
        private ActionResult PerformRevertProfile()
        {
            var result = new ActionResult();
            result.Successful = false;
            var discreetError = "unknown";
            result.Information = new ActionInformation() { Status = discreetError };
            try
            {
                bool isPreviousProfileActiveProfile = false;
                var originalProfile = _clientOperations.GetPreviousProfileName();
                // With no recorded previous profile there is nothing to revert; the result stays
                // failed with status "unknown", and an issue report records why.
                if (string.IsNullOrEmpty(originalProfile))
                {
                    var logMessage = $"PerformRevertProfile had no profile name to revert to";
                    LoggingHelper.Log(logMessage, TraceEventType.Verbose);
                    result.Information = new ActionInformation() { Status = discreetError };
                    var issueReport = new IssueReport("Profile Reversion Failed", false);
                    issueReport.AddIssue(logMessage, InterventionLevelEnum.Default);
                    _clientOperations.SendIssueReport(issueReport);
                }
                else
                {
                    ClientAppLogging.Log($"Set original profile as default: {originalProfile}", TraceEventType.Verbose);

                    var wasDefaultAlready = false;
                    // The engine call returns whether the profile is now the default and reports
                    // through wasDefaultAlready whether it already was; on failure, discreetError
                    // receives the engine's reason.
                    isPreviousProfileActiveProfile = this.MigrationEngineProxy.MakeProfileDefaultByName(originalProfile, ref discreetError, ref wasDefaultAlready);
                    // wasDefaultAlready is tested before the return value, so an already-default
                    // profile counts as success without restarting Outlook, whatever the call
                    // returned.
                    if (wasDefaultAlready)
                    {
                        // SCENARIO: Once we registered this computer and created a new profile we found this profile was already the default.
                        // We leave it alone. No need to disturb the customer.
                        discreetError = $"Profile named: {originalProfile} was already the default, so reversion not required.";
                        LoggingHelper.Log(discreetError, TraceEventType.Verbose);
                        result.Successful = true;
                        result.Information = new ActionInformation() { Status = discreetError };
                        var issueReport = new IssueReport("Default profile is " + originalProfile, false);
                        issueReport.AddIssue(discreetError, InterventionLevelEnum.Default);
                        _clientOperations.SendIssueReport(issueReport);
                    }
                    else if (isPreviousProfileActiveProfile)
                    {
                        ClientAppLogging.Log("Closing Outlook now and waiting up to 2 minutes", TraceEventType.Verbose);
                        // The 20-second pause follows only a close that reported success; if the
                        // close fails, the code goes straight to the open check.
                        if (OutlookProcess.CloseOutlook(true, 60, 3))
                        {
                            Thread.Sleep(20000);
                        }
                        // Outlook is reopened only when no instance is running, so an instance
                        // that did not close is left as it is. The default profile read afterwards
                        // is only logged.
                        if (!OutlookProcess.isOutlookOpen())
                        {
                            ClientAppLogging.Log("Opening Outlook - minimized", TraceEventType.Verbose);
                            if (OutlookProcess.openOutlook(true, ""))
                            {
                                string defaultOutlookProfile = OutlookHelper.DefaultOutlookProfile();
                                ClientAppLogging.Log($"Opened Outlook. Default profile is '{defaultOutlookProfile}'", TraceEventType.Verbose);
                            }
                        }
                        // The revert is reported successful once the default was changed, whether
                        // or not Outlook was reopened.
                        discreetError = $"Profile named: {originalProfile} set as default and Outlook reopened.";
                        LoggingHelper.Log(discreetError, TraceEventType.Verbose);
                        result.Successful = true;
                        result.Information = new ActionInformation() { Status = discreetError };
                        var issueReport = new IssueReport("Profile Reverted to " + originalProfile, false);
                        issueReport.AddIssue(discreetError, InterventionLevelEnum.Default);
                        _clientOperations.SendIssueReport(issueReport);
                    }
                    else
                    {
                        // The failure status is the engine's reason alone; the log and the issue
                        // report add the profile name.
                        var logMessage = $"PerformRevertProfile failed to revert to profile named: {originalProfile} Reason: {discreetError} ";
                        LoggingHelper.Log(logMessage, TraceEventType.Verbose);
                        result.Information = new ActionInformation() { Status = discreetError };
                        var issueReport = new IssueReport("Profile Reversion to " + originalProfile + " Failed", false);
                        issueReport.AddIssue(logMessage, InterventionLevelEnum.Default);
                        _clientOperations.SendIssueReport(issueReport);
                    }
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception reverting profile", e, TraceEventType.Error, 2400011);
                // The message is appended to whatever discreetError holds, with no separator. For
                // example, "unknown" plus an exception message "X" gives "unknownException: X".
                discreetError += "Exception: " + e.Message;
                result.Information = new ActionInformation() { Status = discreetError };
                var issueReport = new IssueReport("Profile Reversion Failed due to exception", false);
                issueReport.AddIssue(discreetError, InterventionLevelEnum.Default);
                _clientOperations.SendIssueReport(issueReport);
            }

            return result;
        }

        /// <summary>
        /// Calls the migration engine's repair for the configured profile with the destination
        /// password, and turns its answer into an ActionResult and an IssueReport. On failure, it
        /// checks whether a screensaver or a locked desktop may have blocked the engine and adds
        /// that to the status.
        /// </summary>
        private ActionResult PerformProfileRepairAction(ConfigurationSettings configSettings)
        {
            var result = new ActionResult();
            result.Successful = false;
            var discreetError = "";
            result.Information = new ActionInformation() { Status = discreetError };

            try
            {
                bool silentImageConfigPresent = true;  // we always use it now.
                ClientAppLogging.Log($"Repair Profile {configSettings.ProfileName} with username {configSettings.UserName365} server {configSettings.ServerURL} proxy {configSettings.ProxyServer} SICP: {silentImageConfigPresent} and email address {configSettings.EmailAddress365}", TraceEventType.Verbose);

                // The destination password is fetched here from _clientOperations, not passed in
                // by the caller.
                var password = _clientOperations.PasswordForDestinationProfile();

                // Cached mode is requested as the inverse of CacheModeOff. discreetError is
                // replaced by the engine's out message, which becomes the failure reason.
                if (this.MigrationEngineProxy.RepairProfileByName(configSettings.ProfileName,
                    configSettings.UserName365,
                    password,
                    configSettings.EmailAddress365,
                    configSettings.ServerURL,
                    configSettings.ProxyServer,
                    configSettings.CertPrinName,
                    silentImageConfigPresent,
                    !configSettings.CacheModeOff,
                    out discreetError,
                    false,
                    true))
                {
                    // On success, the engine's message is replaced by a completion status naming
                    // the profile.
                    discreetError = $"Completed repairing profile named: {configSettings.ProfileName}";
                    LoggingHelper.Log(discreetError, TraceEventType.Verbose);
                    result.Successful = true;
                    result.Information = new ActionInformation() { Status = discreetError };
                    var issueReport = new IssueReport("Profile Repair Completed", false);
                    issueReport.AddIssue(discreetError, InterventionLevelEnum.Default);
                    _clientOperations.SendIssueReport(issueReport);
                }
                else
                {
                    var logMessage = string.Format("SetupProfileAction failed to repair profile named: {0} Reason: {1} ",
                        configSettings.ProfileName, discreetError);
                    LoggingHelper.Log(logMessage, TraceEventType.Verbose);
                    var issueReport = new IssueReport("Profile Repair Failed", false);
                    issueReport.AddIssue(logMessage, InterventionLevelEnum.Default);

                    // The screensaver is checked before the lock, and only the first condition
                    // found is appended to the status and the issue report.
                    if (_sharedOperations.ScreenSaverIsActive())
                    {
                        ClientAppLogging.Log("A screensaver is active and may have inhibited completion of this command", TraceEventType.Verbose);
                        discreetError += " A Screensaver is active";
                        issueReport.AddIssue("A Screensaver is active", InterventionLevelEnum.Default);
                    }
                    else if (_sharedOperations.DesktopIsLocked())
                    {
                        ClientAppLogging.Log("The desktop may be locked (LogonUI is running) and may have inhibited completion of this command", TraceEventType.Verbose);
                        discreetError += " Desktop is locked";
                        issueReport.AddIssue("Desktop is locked", InterventionLevelEnum.Default);
                    }
                    // The status carries the engine's reason plus any screensaver or lock note,
                    // while the issue report lists the full log message and the note separately.
                    result.Information = new ActionInformation() { Status = discreetError };
                    _clientOperations.SendIssueReport(issueReport);
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception repairing profile", e, TraceEventType.Error, 2400011);
                // discreetError may already hold the engine's message if the exception came after
                // the call; otherwise the status begins with "Exception: ".
                discreetError += "Exception: " + e.Message;
                result.Information = new ActionInformation() { Status = discreetError };
                var issueReport = new IssueReport("Profile Repair Failed", false);
                issueReport.AddIssue(discreetError, InterventionLevelEnum.Default);
                _clientOperations.SendIssueReport(issueReport);
            }

            return result;
        }


        /// <summary>
        /// Creates the destination Outlook profile through the migration engine and keeps the
        /// preparing screen's profile-creation entry in step with the outcome. credentialsValidated
        /// only changes how a failure is explained.
        /// </summary>
        ActionResult PerformSetupProfileAction(ConfigurationSettings configSettings, bool credentialsValidated)
        {
            var result = new ActionResult();
            result.Successful = false;
            var discreetError = "";
            result.Information = new ActionInformation() { Status = discreetError };

            // Clears the preparing screen's profile-creation entry before the engine runs; the
            // success, failure and exception paths later set it with their own resource text and
            // flags.
            UpdateProfileCreationOnPreparingScreen(String.Empty, true, false);

            try
            {
                bool silentImageConfigPresent = true;  // we always use it now.
                ClientAppLogging.Log($"Create Profile {configSettings.ProfileName} with username {configSettings.UserName365} server {configSettings.ServerURL} and proxy {configSettings.ProxyServer} SICP: {silentImageConfigPresent} and email address: {configSettings.EmailAddress365} and cachemode: {!configSettings.CreateProfileWithNoCacheMode}", TraceEventType.Verbose);

                var password = _clientOperations.PasswordForDestinationProfile();

                // Unlike the repair call, which passes the negation of CacheModeOff, this passes
                // CreateProfileWithNoCacheMode unchanged, while the log line above prints its
                // negation as cachemode.
                if (this.MigrationEngineProxy.CreateProfile(configSettings.ProfileName,
                    configSettings.UserName365,
                    password,
                    configSettings.EmailAddress365,
                    configSettings.ServerURL,
                    configSettings.ProxyServer,
                    configSettings.CertPrinName,
                    silentImageConfigPresent,
                    configSettings.CreateProfileWithNoCacheMode,
                    configSettings.SourceProfileName,
                    out discreetError,
                    false))
                {
                    discreetError = $"Completed creating profile named: {configSettings.ProfileName}";
                    LoggingHelper.Log(discreetError, TraceEventType.Verbose);
                    result.Successful = true;
                    result.Information = new ActionInformation() { Status = discreetError };
                    var issueReport = new IssueReport("Profile Creation Completed", false);
                    issueReport.AddIssue(discreetError, InterventionLevelEnum.Default);
                    _clientOperations.SendIssueReport(issueReport);
                    UpdateProfileCreationOnPreparingScreen(Resources.MainPage_PreCheckProfileCreationSucceeded, true, false);
                }
                else
                {
                    LoggingHelper.Log(string.Format("SetupProfileAction failed to create profile named: {0} Reason: {1} ",
                        configSettings.ProfileName, discreetError), TraceEventType.Verbose);
                    // Creation failures pass true as the second IssueReport argument, unlike the
                    // success and repair reports, which pass false.
                    var issueReport = new IssueReport("Profile Creation Failed", true);

                    // Explanations are tried in order: unvalidated credentials, then screensaver,
                    // then locked desktop, and only the first match rewrites the status. Each
                    // replaces the engine's MAPI_E_NETWORK_ERROR token with a plainer cause; for
                    // example, "MAPI_E_NETWORK_ERROR at logon" becomes "Credentials Not Validated
                    // at logon".
                    if (!credentialsValidated)
                    {
                        ClientAppLogging.Log("Invalid Credentials may have caused profile creation to fail", TraceEventType.Verbose);
                        discreetError = discreetError.Replace("MAPI_E_NETWORK_ERROR", "Credentials Not Validated");
                        issueReport.AddIssue("Invalid Credentials may have caused profile creation to fail", InterventionLevelEnum.Default);
                    }
                    else if (_sharedOperations.ScreenSaverIsActive())
                    {
                        ClientAppLogging.Log("A screensaver is active and may have inhibited completion of this command", TraceEventType.Verbose);
                        discreetError = discreetError.Replace("MAPI_E_NETWORK_ERROR", "Locked Screen");
                        discreetError += " A Screensaver is active";
                        issueReport.AddIssue("A Screensaver is active", InterventionLevelEnum.Default);
                    }
                    else if (_sharedOperations.DesktopIsLocked())
                    {
                        ClientAppLogging.Log("The desktop may be locked (LogonUI is running) and may have inhibited completion of this command", TraceEventType.Verbose);
                        discreetError = discreetError.Replace("MAPI_E_NETWORK_ERROR", "Locked Screen");
                        discreetError += " Login screen is active";
                        issueReport.AddIssue("Login screen is active", InterventionLevelEnum.Default);
                    }
                    else
                    {
                        // With no local explanation, the engine's own message goes into the issue
                        // report as it is.
                        issueReport.AddIssue(discreetError, InterventionLevelEnum.Default);
                    }

                    result.Information = new ActionInformation() { Status = discreetError };
                    _clientOperations.SendIssueReport(issueReport);
                    UpdateProfileCreationOnPreparingScreen(Resources.MainPage_PreCheckCreateProfileFailed, false, true);
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception setting up profile", e, TraceEventType.Error, 2400011);
                discreetError += "Exception setting up profile: " + e.Message;
                result.Information = new ActionInformation() { Status = discreetError };
                var issueReport = new IssueReport("Profile Creation Failed", true);
                issueReport.AddIssue(discreetError, InterventionLevelEnum.Default);
                _clientOperations.SendIssueReport(issueReport);
                UpdateProfileCreationOnPreparingScreen(Resources.MainPage_PreCheckCreateProfileFailed, false, true);
            }

            // Preparing screen would think this is complete immediately - because profile creation triggers an event that would look complete - so sleep
            // until profile creation is completed.
            Thread.Sleep(5000);
            return result;
        }


        /// <summary>
        /// Checks that the in-memory client state and migration data exist and that a destination
        /// password is available, then starts collecting source email data in the background and
        /// asks the engine for an email configuration report.
        /// </summary>
        private ActionResult PerformPreMigrationCheck(string destProfileName)
        {
            var result = new ActionResult();
            result.Successful = false;
            var discreetError = "";
            result.Information = new ActionInformation() { Status = discreetError };

            try
            {
                ClientStateData clientStateData = _clientOperations.ClientStateDataInMemory;
                ClientMigrationData clientMigrationData = _clientOperations.ClientMigrationDataInMemory;
                // Missing state or migration data fails the check with an internal-error status;
                // the email capture below also needs clientStateData to be present.
                if (clientStateData == null)
                {
                    discreetError = "pre-check failed. Refer to Engineering. Internal error. ClientStateData is null.";
                    result.Information = new ActionInformation() { Status = discreetError };
                }
                else if (clientMigrationData == null)
                {
                    discreetError = "pre-check failed. Refer to Engineering. Internal error. ClientMigrationData is null.";
                    result.Information = new ActionInformation() { Status = discreetError };
                }
                else
                {
                    var sourceProfile = clientStateData.StoreToMigrate;
                    // Strips a trailing " [...]" suffix from the store name; for example, "Outlook
                    // [user]" becomes "Outlook". A name that starts with " [" is left whole,
                    // because the index must be above zero.
                    if (!String.IsNullOrEmpty(sourceProfile) && sourceProfile.LastIndexOf(" [") > 0)
                    {
                        sourceProfile = sourceProfile.Substring(0, sourceProfile.LastIndexOf(" ["));
                    }

                    ConfigurationSettings configSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;
                    var destinationPassword = (_clientOperations.PasswordForDestinationProfile());

                    if (String.IsNullOrEmpty(destProfileName))
                    {
                        destProfileName = configSettings.ProfileName;
                    }
                    // Success rests only on a non-empty destination password; with an empty one,
                    // the result stays failed with an empty status.
                    if (!String.IsNullOrEmpty(destinationPassword))
                    {
                        result.Successful = true;
                    }
                }

                if (!result.Successful)
                {
                    result.Information = new ActionInformation() { Status = discreetError };
                }
                else
                {
                    result.Information = new ActionInformation() { Status = "Success" };
                }


                // get source email information
                if (clientStateData != null)
                {
                    // Queued on the thread pool and not awaited, so the capture may still run
                    // after this method returns and its exceptions do not reach this catch. It
                    // uses ProfileToMigrate, not the trimmed StoreToMigrate.
                    ThreadPool.QueueUserWorkItem(e => CaptureEmailDataFromSourceProfile(clientStateData.ProfileToMigrate));
                }
                // The report is requested whatever the check's outcome, even when the state data
                // was null.
                this.MigrationEngineProxy.GetEmailConfigurationReport();
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception in pre-migration check", e, TraceEventType.Error, 2400015);
                discreetError = "Exception: " + e.Message;
                result.Information = new ActionInformation() { Status = discreetError };
            }

            return result;
        }


        /// <summary>
        /// Asks the App to sign out on its dispatcher thread; success means only that the call
        /// returned without throwing. If Application.Current is not an App, the cast yields null
        /// and the resulting exception becomes a failed result.
        /// </summary>
        private ActionResult SignOutUser()
        {
            var result = new ActionResult();
            result.Successful = false;
            var discreetError = "Should not happen.";
            result.Information = new ActionInformation() { Status = discreetError };

            try
            {
                (Application.Current as App).SignoutOnDispatcherThread();
                result.Successful = true;
                result.Information = new ActionInformation() { Status = "Successfully signed out" };
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception in SignOutUser", e, TraceEventType.Error, 2400015);
                discreetError = "Exception: " + e.Message;
                result.Information = new ActionInformation() { Status = discreetError };
            }

            return result;
        }

        /// <summary>
        /// Same pattern as SignOutUser: switches to the sign-in screen through the App, and reports
        /// success as soon as that call returns without throwing.
        /// </summary>
        private ActionResult PromptUserSignIn()
        {
            var result = new ActionResult();
            result.Successful = false;
            var discreetError = "Should not happen.";
            result.Information = new ActionInformation() { Status = discreetError };

            try
            {
                ClientAppLogging.Log("SignoutOnDispatcherThread to PromptUserSignIn", TraceEventType.Verbose);
                (Application.Current as App).SwitchToSignInScreenOnDispatcherThread();
                result.Successful = true;
                result.Information = new ActionInformation() { Status = "Successfully prompted sign in" };
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception in PromptUserSignIn", e, TraceEventType.Error, 2400015);
                discreetError = "Exception: " + e.Message;
                result.Information = new ActionInformation() { Status = discreetError };
            }

            return result;
        }

        /// <summary>
        /// Sends the request to the service, waits a fixed 20 seconds for it to act, then reads the
        /// current user's registry to see whether the autodiscover keys are in place. Success and
        /// status come from that registry check, not from the service.
        /// </summary>
        private ActionResult PerformSetAutodiscoverRegistryKeys()
        {
            (Application.Current as App).SendMessageToService("SetAutodiscoverRegistryKeys", null, null);
            // Fixed wait; the registry is read only after it, whether or not the service has
            // finished.
            Thread.Sleep(20000);

            ClientAppLogging.Log(String.Format("PerformSetAutodiscoverRegistryKeys for CurrentWindowsUserName: '{0}' CurrentSID: '{1}' Folder: '{2}'", _clientOperations.CurrentWindowsUserName, _clientOperations.CurrentUserSID, _clientOperations.CurrentUserRootFolder), TraceEventType.Warning);
            var discreetError = "";
            var result = OfficeHelper.HaveAutodiscoverRegistryKeysBeenSet(RegistryHelper.CurrentUser, ref discreetError);
            ClientAppLogging.Log(String.Format("PerformSetAutodiscoverRegistryKeys: {0} {1}", (result ? "success" : "failure"), discreetError), TraceEventType.Warning);
            return new ActionResult()
            {
                Successful = result,
                Information = new ActionInformation() { Status = discreetError }
            };
        }


        /// <summary>
        /// Sends the reset request and waits like the set action, then runs the same registry
        /// check, but judges the outcome from that check's message instead of its return value.
        /// </summary>
        private ActionResult PerformResetAutodiscoverRegistryKeys()
        {
            (Application.Current as App).SendMessageToService("ResetAutodiscoverRegistryKeys", null, null);
            Thread.Sleep(20000);
            ClientAppLogging.Log(String.Format("PerformResetAutodiscoverRegistryKeys for CurrentWindowsUserName: '{0}' CurrentSID: '{1}' Folder: '{2}'", _clientOperations.CurrentWindowsUserName, _clientOperations.CurrentUserSID, _clientOperations.CurrentUserRootFolder), TraceEventType.Warning);
            var discreetError = "";
            // The check's return value is discarded. Success depends on its message containing
            // "reversed" or "were not previously set", so any change to that helper's wording
            // changes this result.
            OfficeHelper.HaveAutodiscoverRegistryKeysBeenSet(RegistryHelper.CurrentUser, ref discreetError);
            // success is that it has been reversed or was not set previously.
            var result = discreetError.Contains("reversed") || discreetError.Contains("were not previously set");
            ClientAppLogging.Log(String.Format("PerformResetAutodiscoverRegistryKeys: {0} {1}", (result ? "success" : "failure"), discreetError), TraceEventType.Warning);
            return new ActionResult()
            {
                Successful = result,
                Information = new ActionInformation() { Status = discreetError }
            };
        }

        /// <summary>
        /// Always returns a failed result with a fixed status; nothing is run.
        /// </summary>
        private ActionResult RunDesktopSetup()
        {
            var discreetError = string.Empty;
            var result = new ActionResult() { Successful = false };

            // Desktop Setup is no longer supported.
            discreetError = "Desktop Setup is no longer supported.";
            result.Information = new ActionInformation() { Status = discreetError };
            return result;
        }

        /// <summary>
        /// Sends the patch request to the service and, after a fixed 20-second wait, reports
        /// success without checking the registry, so Successful means only that the message was
        /// sent.
        /// </summary>
        private ActionResult PerformSetOffice2013C2RRegistryKeys()
        {
            (Application.Current as App).SendMessageToService("SetOffice2013C2RPatchRegistryKeys", null, null);
            ClientAppLogging.Log("SetOffice2013C2RPatchRegistryKeys sent to Service", TraceEventType.Warning);
            Thread.Sleep(20000);
            return new ActionResult()
            {
                Successful = true,
                Information = new ActionInformation() { Status = "SetOffice2013C2RPatchRegistryKeys sent to Service" }
            };
        }
    }
}
