using System;
using Microsoft.Win32;
using System.IO;
using System.Windows.Threading;
using System.Diagnostics;
using System.Windows;
using GALLANIX.Common;
using BravoTro.MigrationAssistant;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Common.Enums;
using BravoTro.MigrationAssistant.Common.Interfaces;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using CYDATIA.Client.Events;
using CYDATIA.Client.Events.Model;
using app = BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedClientData;

namespace SelleNo
{
    /// <summary>
    /// Contains asynchronous functions for receiving commands from the CloudValet server and acting on them.
    /// </summary>
    public partial class ClientActions : IClientActions
    {
        #region TroubleshootPassword

        /// <summary>
        /// Test whether a specified username and password pair will be acceptable to Office 365.
        /// </summary>
        /// <param name="tpd">TroubleshootPasswordData containing environment information, username, password.</param>
        /// <returns>ActionResult of true when provided username/password works for Office 365 API.</returns>
        public ActionResult TroubleshootPassword(TroubleshootPasswordData tpd)
        {
            ActionResult result = new ActionResult();
            result.Successful = false;
            string finalMessage = "unknown";
            result.Information = new ActionInformation { Status = finalMessage };

            // The username is checked first, so a missing username fails even when the password is
            // the sign-in placeholder or UseLocalPW is set.
            if (string.IsNullOrEmpty(tpd.Username))
            {
                finalMessage = "TroubleshootPassword is missing username";
                ClientAppLogging.Log(finalMessage, TraceEventType.Error, 1000076);
            }
            else if (tpd.Password == "<UseSignInPassword>")
            {
                SKUserData uD = app.GetUserData();
                result.Successful = ClientAutodiscover.DoesUsernamePasswordWorkAtOffice365(tpd.EmailAddress, tpd.Username, uD.BravoTroPassword, tpd.AutodiscoverEndpoint, tpd.ServerConnectionPoint, out finalMessage);
                finalMessage = string.Format("SignIn Password: {0}", finalMessage);
                ClientAppLogging.Log(finalMessage, TraceEventType.Verbose);
            }
            else if (!string.IsNullOrEmpty(tpd.Password))
            {
                result.Successful = ClientAutodiscover.DoesUsernamePasswordWorkAtOffice365(tpd.EmailAddress, tpd.Username, tpd.Password, tpd.AutodiscoverEndpoint, tpd.ServerConnectionPoint, out finalMessage);
            }
            else if (tpd.UseLocalPW)
            {
                finalMessage = "TroubleshootPassword does not support UseLocalPW.";
                ClientAppLogging.Log(finalMessage, TraceEventType.Error, 1000075);
            }
            else
            {
                finalMessage = "TroubleshootPassword is missing password and UseLocalPW is false.";
                ClientAppLogging.Log(finalMessage, TraceEventType.Error, 1000076);
            }

            // The status is rebuilt from finalMessage because the initial "unknown" object was
            // created before any branch assigned a message.
            result.Information = new ActionInformation { Status = finalMessage };

            // Clear the Password just received.
            tpd.Password = "                                                          ";

            return result;
        }
        #endregion // TroubleshootPassword

        #region NoAction

        /// <summary>
        /// A dummy action that only logs that the action was received. Will be used to un-block the mechanism following during receipt of unsupported action.
        /// </summary>
        /// <param name="actionID"></param>
        /// <returns></returns>
        public ActionResult NoAction(int actionID)
        {
            ClientAppLogging.Log(string.Format("Unsupported ActionID {0} ignored", actionID), TraceEventType.Warning, 1000022);
            // Returning an unsuccessful result still completes the action, so an unknown ActionID
            // does not block the actions queued after it.
            return new ActionResult { Successful = false, Information = new ActionInformation { Status = "false" } };
        }
        #endregion // NoAction

        /// <summary>
        /// Contacts the server to see if it has any new client actions
        /// </summary>
        public bool GetAndPerformClientActions()
        {
            // Actions are fetched only while a user is signed in. Otherwise the method returns
            // false without contacting the server.
            if (_clientOperations.AUserIsCurrentlySignedIntoApp)
            {
                Guid pcToken = _clientOperations.GetPCToken();
                // An empty PC token is logged but is not fatal on its own. The method gives up
                // only when both the PC token and the user token are empty.
                if (pcToken == Guid.Empty)
                {
                    ClientAppLogging.Log("GetAndPerformClientActions encountered empty PCToken. UserData file is " + (_clientOperations.UserDataFileExists() ? "present" : "missing"));
                }
                Guid userToken = _clientOperations.GetUserToken();
                if (userToken == Guid.Empty)
                {
                    ClientAppLogging.Log("GetAndPerformClientActions encountered empty UserToken. UserData file is " + (_clientOperations.UserDataFileExists() ? "present" : "missing"));
                    // At least one token must be non-empty for the server request. A single empty
                    // token is still sent to the server as Guid.Empty.
                    if (pcToken == Guid.Empty)
                    {
                        return false;
                    }
                }

                SKUserData userData = app.GetUserData();

                CVWebServiceReturn webServiceReturn = WebServiceClient.GetClientActions(new GetClientActionsRequest(userToken, pcToken, _clientOperations.AUserIsCurrentlySignedIntoApp, userData.BravoTroUserName, _sharedOperations.ScreenSaverIsActive(), _sharedOperations.DesktopIsLocked()));

                // A null return, or a message that is not CVActions, is treated the same as having
                // no actions, and the method returns false.
                if (webServiceReturn != null)
                {
                    CVActions actions = webServiceReturn.Message as CVActions;
                    if (actions != null)
                    {
                        ActionCollection currentActions = actions.Actions;
                        bool delayActionsCompleted = false;
                        while (currentActions.Count > 0)
                        {
                            CVAction theAction = currentActions[0];
                            ClientAppLogging.Log("*************************************** BEGIN COMMAND: " + theAction.ActionDescription + " *************************************");
                            bool actionResult = PerformClientAction(theAction);
                            // The action is removed only after it has run, so the loop ends once
                            // every action has been performed. A result of false from one action
                            // does not stop the remaining actions.
                            currentActions.RemoveAt(0);
                            ClientAppLogging.Log("***************************************  END COMMAND:  " + theAction.ActionDescription + "  *************************************");
                            // Only the last action decides the result: each pass overwrites the
                            // flag, so the method returns true only when the final action
                            // succeeded and was not a delay action. Example: a successful normal
                            // action followed by a delay action returns false.
                            delayActionsCompleted = actionResult && !IsDelayAction(theAction);
                            // continue to next iteration of while loop.
                        }
                        return delayActionsCompleted;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// During remote assist, CloudValet server orders the client to send an inventory if certain office components were just installed - so that CloudValet machine learning data is up to date.
        /// When a client starts up in state OutlookNotUpToDate (11) or OfficeNotInstalled (5) then we check to see if something changed today.
        /// During remote assist, we also check to see if the version of Outlook has changed since the last check.
        /// If Outlook version was recently updated and patches have just been installed then we show the Updated interlude and order a new inventory.
        /// </summary>
        /// <remarks>called by SKOAs</remarks>
        public void CheckOutlookVersionUpdatedOrChanged()
        {
            try
            {
                // The state recorded at startup selects the check. Only the final branch compares
                // against the stored Outlook version.
                if (App.state == ApplicationConstants.CYDATIAStates.OutlookNotUpToDate || App.state == ApplicationConstants.CYDATIAStates.OfficeNotInstalled)
                {
                    ClientAppLogging.Log(string.Format("App started when Outlook was not up-to-date or not installed, check now to see if required Outlook version and patches are present."), TraceEventType.Warning);
                    string reason = string.Empty;
                    // enhancement: if new Outlook is detected registry, also check with Redemption since sometimes registry reports a new version but Redemption doesn't see the new version until after user restarts Outlook.
                    if (OfficeHelper.IsOutlookVersionUpToDate() && !_sharedOperations.DoesWindowsRequirePatches(ref reason))
                    {
                        // Check whether important Outlook install patches are still missing
                        // Patch install is delayed a few minutes after Outlook install
                        // FEATURE NEEDED: It would be nice to know how long the required patches were missing (perhaps weeks)
                        //  so that the call to SendPCInventory could indicate that a second (or third) SendPCInventory ought to be sent
                        //  because changes in patch details can alter the diagnosis.
                        // However, GetMissingOutlookPatchesViaPowershell() is Time-consuming and so it should only be invoked via RemoteAssist by server command.
                        string missingPatchesMessage = string.Empty;
                        if (!OfficeHelper.IsPatchMissing(OfficeHelper.RefreshedOutlookVersion, ref missingPatchesMessage))
                        {
                            ClientAppLogging.Log(string.Format("All required Outlook version and patches are now present. Send new inventory to server."), TraceEventType.Warning);
                            (Application.Current as App).SendMessageToService("SendPCInventory");
                            ConfigurationSettings mS = App.Instance.RefreshMigrationData?.MigrationSettings.ConfigurationSettings;
                            FixedPreparingError("$Outlook has been updated");
                        }
                        else
                        {
                            // compromise between delaying sending inventory indefinitely or sending too soon.
                            if (++passesSinceUpdated >= 3)
                            {
                                // even though patch appears to still be missing, indicate that Outlook was updated.
                                ClientAppLogging.Log(string.Format("Required Outlook version is present, but patch appears to be missing even after some time has passed. Go ahead and send inventory to server."), TraceEventType.Warning);
                                (Application.Current as App).SendMessageToService("SendPCInventory");
                            }
                            else
                            {
                                ClientAppLogging.Log(string.Format("Required Outlook version is now present, but patch appears to be missing. Wait a while before telling server."), TraceEventType.Warning);
                            }
                        }
                    }
                }
                else if (App.state == ApplicationConstants.CYDATIAStates.OutlookPatchInstall)
                {
                    string reason = string.Empty;
                    // For the patch-install state, inventory is requested as soon as the patch is
                    // no longer missing, with no waiting passes.
                    if (!OfficeHelper.IsPatchMissing(OfficeHelper.RefreshedOutlookVersion, ref reason))
                    {
                        ClientAppLogging.Log(string.Format("Outlook patch installation: The required Outlook patch is no longer missing."), TraceEventType.Warning);
                        // NOTE: for now, requesting a new inventory right away.
                        // FEATURE OPTION: consider changing this by looking at how long the patch is taking from start and delaying inventory until later or waiting for server to check back before sending another Inventory?
                        (Application.Current as App).SendMessageToService("SendPCInventory");

                        FixedPreparingError("$Outlook has been updated");
                    }
                }
                else
                {
                    // When PC is in a valid state, Outlook's CYDATIAState (E-mail Readiness) is updated in Registry and written to CVClientState file by
                    //  MigrationClientEnvironmentActions, DeviceStateManager and PreSendEmailCheck.
                    // When app starts, if it transitions to an invalid state (such as not having the correct version of Outlook), the client (here) detects
                    // that and changes CYDATIAState then tells server.

                    // FEATURE WANTED? consider actively detecting when Outlook gets installed instead of while 1) Client is in an invalid state or
                    //  2) we get an unrequested inventory. That would add alot more code complexity, so the workaround is for user to restart their PC.
                    string newOutlookVersion, newOfficeVersion;
                    ClientStateData clientSettings = _clientOperations.ClientStateDataInMemory;
                    // The stored Outlook version is the baseline. On a change, both versions and a
                    // UTC timestamp are saved before inventory is sent, so the next pass compares
                    // against the new values.
                    if (CheckForOutlookVersionChange(clientSettings.OutlookVersion, out newOutlookVersion, out newOfficeVersion))
                    {
                        clientSettings.OfficeVersion = newOfficeVersion;
                        clientSettings.OutlookVersion = newOutlookVersion;

                        clientSettings.OfficeVersionSavedAt = DateTime.UtcNow;
                        clientSettings.SaveDataToFile();

                        _clientOperations.SendPCInventory();
                        FixedPreparingError("$Outlook has been updated");
                    }
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception in CheckOutlookVersionChanged", e, TraceEventType.Error, 7575757);
            }
        }
        /// <summary>
        /// PC Version of Outlook may have been updated since last update.
        /// Check Outlook version via registry and via Redemption(from COM Add-In).
        /// </summary>
        /// <param name="previousOutlookVersion"></param>
        /// <param name="reportedOutlookVersion"></param>
        /// <param name="registryOfficeVersion"></param>
        /// <returns>true if the Office Version has been updated</returns>
        public bool CheckForOutlookVersionChange(string previousOutlookVersion, out string reportedOutlookVersion, out string registryOfficeVersion)
        {
            string registryOutlookVersion = OfficeHelper.RecheckInstalledOutlookVersion();
            registryOfficeVersion = OfficeHelper.RefreshedOfficeVersion;
            reportedOutlookVersion = registryOutlookVersion;
            // With no previous version stored, nothing is compared and the method always returns
            // false. The out values are still filled from the registry.
            if (!string.IsNullOrEmpty(previousOutlookVersion))
            {
                // Redemption is queried only when the registry version differs from the stored
                // one, so the call costs nothing on unchanged passes.
                if (registryOutlookVersion != previousOutlookVersion)
                {
                    // Now get Outlook Version via Redemption in COM Add-In
                    string redemptionOutlookVersion = MigrationEngineProxy.GetOutlookVersionViaRedemption();

                    // The Redemption version replaces the registry version only when it is at
                    // least as high. Otherwise the registry value stays as the reported version.
                    if (_clientOperations.IsVersion1GEVersion2(redemptionOutlookVersion, registryOutlookVersion))
                    {
                        reportedOutlookVersion = redemptionOutlookVersion;
                        // Redemption and registry Outlook versions match.
                        if (redemptionOutlookVersion == previousOutlookVersion)
                        {
                            // Well, except that Add-In was maybe not initialized.
                            return false;
                        }
                    }
                    // An empty reported version or one starting with "0." or "1." is treated as
                    // unreliable, so no change is reported. This covers the case where the
                    // registry version differs but Redemption returned a low value such as "0.9".
                    if (string.IsNullOrEmpty(reportedOutlookVersion) || reportedOutlookVersion.StartsWith("0.") || reportedOutlookVersion.StartsWith("1."))
                    {
                        // Since sometimes Redemption says Outlook version is "0.9" for example, ignore Redemption if Registry says version is higher
                        ClientAppLogging.Log("The previous version of Outlook '" + previousOutlookVersion + "' has disappeared. The registry now shows version: '" + registryOutlookVersion + "'. Redemption shows version: '" + redemptionOutlookVersion + "'", TraceEventType.Warning);
                        return false;
                    }
                    else
                    {
                        //Redmption and Registry version are hardly ever in agreement(different lengths)?
                        ClientAppLogging.Log("The previous version of Outlook '" + previousOutlookVersion + "' has changed. The registry now shows version: '" + registryOutlookVersion + "'. Redemption shows version: '" + redemptionOutlookVersion + "'", TraceEventType.Warning);
                        LogRegistryRedemptionVersionComparison(registryOutlookVersion, redemptionOutlookVersion);
                        // log this in the Event Log for CVAdmin support team
                        App instance = App.Instance;

                        // The audit event is dispatched only on the path that returns true, so
                        // support sees a version change only when one is reported.
                        CydatiaClientOutlookVersionChangedAuditEvent cydatiaClientOutlookVersionChangedAuditEvent = new CydatiaClientOutlookVersionChangedAuditEvent(app.GetUserData().PCToken)
                        {
                            CorrelationId = Guid.NewGuid(),
                            Environment = AppSettings.Environment,
                            EventTime = DateTime.UtcNow,
                            MachineName = MachineHelper.UniqueMachineID,
                            Message = "Outlook version change detected. Previous Outlook Version: [" + previousOutlookVersion + "] New Outlook Version: [" + reportedOutlookVersion + "]",
                            Severity = EventSeverity.Information,
                            PreviousVersion = previousOutlookVersion,
                            NewVersion = reportedOutlookVersion,
                            OutlookVersion = OfficeHelper.RefreshedOutlookVersion
                        };

                        instance.DispatchEvent(cydatiaClientOutlookVersionChangedAuditEvent);
                        return true;
                    }
                }
            }
            return false;
        }

        private void LogRegistryRedemptionVersionComparison(string registryOutlookVersion, string redemptionOutlookVersion)
        {
            // Matching versions need only a verbose log. The stored-version check elsewhere picks
            // up the verified registry value.
            if (_clientOperations.AreVersionsSame(redemptionOutlookVersion, registryOutlookVersion))
            {
                ClientAppLogging.Log(string.Format("Registry scan verified that Redemption version: '{0}' is consistent with Registry Outlook version: '{1}'. Office Version: '{2}'", redemptionOutlookVersion, registryOutlookVersion, OfficeHelper.LastDeterminedOfficeVersion), TraceEventType.Verbose);
                // logging not needed since the (verified) output of the registry check will be detected later by ClientStateData.HasOutlookVersionBeenRefreshed
            }
            else if (_clientOperations.IsVersion1GEVersion2(redemptionOutlookVersion, registryOutlookVersion))
            {
                ClientAppLogging.Log(string.Format("Registry scan detected Redemption version: '{0}' which is higher than the Registry Outlook version: '{1}'. Office Version: '{2}'. Ignoring registry.", redemptionOutlookVersion, registryOutlookVersion, OfficeHelper.LastDeterminedOfficeVersion), TraceEventType.Verbose);
            }
            else
            {
                // This could be normal and due to the timing of when redemption was able to check for version during add-in registration.
                // Therefore the following line is not yet as SEVERE.
                string logMessage = string.Format("Registry scan detected Office version: '{0}'  Outlook: '{1}' while Redemption detected Outlook version: '{2}'", OfficeHelper.LastDeterminedOfficeVersion, registryOutlookVersion, redemptionOutlookVersion);
                // An empty Redemption version gets a separate message because there is no version
                // to quote.
                if (string.IsNullOrEmpty(redemptionOutlookVersion))
                {
                    logMessage = string.Format("Registry scan detected Office version: '{0}'  Outlook: '{1}' while Redemption did not detect Outlook", OfficeHelper.LastDeterminedOfficeVersion, registryOutlookVersion);
                }
                ClientAppLogging.Log(logMessage, TraceEventType.Warning);
                IssueReport report = new IssueReport($"CYDATIA Detected new version of outlook, but it is not accessible by CYDATIA. Ask user to reboot.", true);
                report.AddIssue(logMessage);
                report.AddIssue("Please ask user to uninstall any older versions of Outlook and then make sure that their new Outlook installation has completed and that they have rebooted.");
                report.AddIssue("To assure that newest Outlook is ready, user may open Outlook without setting up a new mailbox and check the version in the File->Office_Account->About.");
                // The issue report is sent only when Redemption is lower than the registry version
                // or empty, and it is marked for the support team only.
                report.interventionLevel = InterventionLevelEnum.CloudValetOnly;
                _clientOperations.SendIssueReport(report);
            }
        }

        private bool IsDelayAction(CVAction currentAction)
        {
            // Delay, postpone and logoff actions count as delay actions, so their success never
            // makes the poll report completed actions.
            return currentAction.ActionID == (int)ClientActionTypes.delayBeforeActioning || currentAction.ActionID == (int)ClientActionTypes.postponeAndDelayX5 || currentAction.ActionID == (int)ClientActionTypes.logoff;
        }

    }
}
