using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using GALLANIX.Common.Types;
using GALLANIX.Common.Types.Autodiscover;
using GALLANIX.Common.Types.Constants;
using GALLANIX.Common.Types.Interfaces;
using MigrationEngine.Arguments;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using Actions = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions;

namespace SelleNo
{
    /// <summary>
    /// Performs the client actions the server hands out, one at a time, and the password,
    /// autodiscover and reporting work they and the pages rest on.
    /// </summary>
    public partial class ClientActions : IClientActions
    {
        #region PerformClientAction

        /// <summary>
        /// Performs one client action, reports its result to the server (time taken in seconds)
        /// and returns whether it succeeded. An action the client does not perform is answered by
        /// NoAction, so it does not block the ones after it.
        /// </summary>
        private bool PerformClientAction(CVAction currentAction)
        {
            int startTime = Environment.TickCount;
            ActionResult result;
            try
            {
                var actionData = currentAction.ActionData;
                switch (currentAction.ActionID)
                {
                    case Actions.DelayPolling.ID:
                        result = DelayPollingTill((DelayPollingData)actionData);
                        break;
                    case Actions.SetupProfile.ID:
                        result = SetupProfile((SetupProfileData)actionData);
                        break;
                    case Actions.DeleteProfile.ID:
                        string deleteReason;
                        result = Outcome(MigrationEngineProxy.DeleteExistingProfileByName(((DeleteProfileData)actionData).ProfileName, out deleteReason), "Profile deleted", deleteReason);
                        break;
                    case Actions.MigrateProfile.ID:
                        result = MigrateProfile((MigrationData)actionData);
                        break;
                    case Actions.ChangePollingInterval.ID:
                        result = ChangePollingInterval((PollingIntervalData)actionData);
                        break;
                    case Actions.PreMigrationCheck.ID:
                        result = PerformPreMigrationCheck((actionData as PrecheckData)?.ProfileName);
                        break;
                    case Actions.DisplayMessageOnClient.ID:
                        result = DisplayMessageOnClient((DisplayMessageData)actionData);
                        break;
                    case Actions.RetrieveLogs.ID:
                        result = RetrieveLogs(actionData as LogRetrievalData);
                        break;
                    case Actions.GetBusinessRules.ID:
                        string rulesReason = string.Empty;
                        result = Outcome(MigrationEngineProxy.GetBusinessRules(_clientOperations.ClientStateDataInMemory.ProfileToMigrate, ref rulesReason), "Business rules sent", rulesReason);
                        break;
                    case Actions.RevertToOriginalProfile.ID:
                        result = PerformRevertProfile();
                        break;
                    case Actions.RepairProfile.ID:
                        result = RepairProfile((SetupProfileData)actionData);
                        break;
                    case Actions.GetEmailConfiguration.ID:
                        result = Outcome(MigrationEngineProxy.GetEmailConfigurationReport(), "Email configuration report sent", "Email configuration report failed");
                        break;
                    case Actions.SignOutUser.ID:
                        result = SignOutUser();
                        break;
                    case Actions.RequestUserSignIn.ID:
                        result = PromptUserSignIn();
                        break;
                    case Actions.VerifyAutodiscover.ID:
                        result = PerformVerifyAutodiscover();
                        break;
                    case Actions.RequestUserDestPassword.ID:
                        result = RequestUserDestPassword();
                        break;
                    case Actions.SetAutodiscoverRegistryKeys.ID:
                        result = PerformSetAutodiscoverRegistryKeys();
                        break;
                    case Actions.ResetAutodiscoverRegistryKeys.ID:
                        result = PerformResetAutodiscoverRegistryKeys();
                        break;
                    case Actions.SetOffice2013C2RRegistryKeys.ID:
                        result = PerformSetOffice2013C2RRegistryKeys();
                        break;
                    case Actions.RunDesktopSetup.ID:
                        result = RunDesktopSetup();
                        break;
                    case Actions.TroubleshootPassword.ID:
                        result = TroubleshootPassword((TroubleshootPasswordData)actionData);
                        break;
                    case Actions.RestartOutlook.ID:
                        result = new ActionResult();
                        RestartOutlook(result, actionData as RestartOutlookData);
                        break;
                    case Actions.VerifyPassword.ID:
                        result = VerifyPassword(actionData as VerifyPasswordData);
                        break;
                    default:
                        result = NoAction(currentAction.ActionID);
                        break;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception performing client action " + currentAction.ActionDescription, ex, TraceEventType.Error, 1000076);
                result = new ActionResult
                {
                    Exception = ex,
                    Information = new ActionInformation { Status = "Exception performing " + currentAction.ActionDescription, Exception = ex.Message }
                };
            }

            _clientOperations.ReportCompletedAction(currentAction, result, (Environment.TickCount - startTime) / 1000);
            return result.Successful;
        }

        private static ActionResult Outcome(bool successful, string success, string failure)
        {
            return new ActionResult
            {
                Successful = successful,
                Information = new ActionInformation { Status = successful ? success : failure }
            };
        }

        #endregion

        #region Actions written from their callers

        private ActionResult SetupProfile(SetupProfileData setupProfileData)
        {
            ClientAppLogging.Log("Update Migration Settings before setting up profile.", TraceEventType.Verbose);
            var clientData = _clientOperations.UpdateMigrationSettings(setupProfileData.UserMigrationSettings, null);
            var configurationSettings = clientData.MigrationSettings.ConfigurationSettings;
            if (setupProfileData.DeleteBeforeCreate)
            {
                string reason;
                MigrationEngineProxy.DeleteExistingProfileByName(configurationSettings.ProfileName, out reason);
            }

            string discreetError = string.Empty;
            bool invalidCredentialsSuspected = false;
            int reasonCode = 0;
            string password;
            bool credentialsValidated = ValidateExistingOrAcquiredPassword(ref discreetError, ref invalidCredentialsSuspected, clientData, ref reasonCode, out password);
            return PerformSetupProfileAction(configurationSettings, credentialsValidated);
        }

        private ActionResult DisplayMessageOnClient(DisplayMessageData displayMessageData)
        {
            Application.Current.Dispatcher.Invoke(new Action(() => App.DisplayMessageToUser(displayMessageData.header, displayMessageData.body)));
            return Outcome(true, "Message displayed", null);
        }

        /// <summary>
        /// Checks the destination password (the one a new profile would get, else the others the
        /// client knows) and shows the outcome on the preparing screen.
        /// </summary>
        private ActionResult VerifyPassword(VerifyPasswordData verifyPasswordData)
        {
            OnPreparingVerifyPassword?.Invoke(this, new MilestoneArgs());
            var clientMigrationData = verifyPasswordData?.UserMigrationSettings == null
                ? _clientOperations.RefreshClientMigrationDataInMemory
                : _clientOperations.UpdateMigrationSettings(verifyPasswordData.UserMigrationSettings, null);
            bool localPassword = _clientOperations.ClientStateDataInMemory.UseLocalPassword;

            string reason = string.Empty;
            bool invalidCredentialsSuspected = false;
            int reasonCode = 0;
            string password;
            bool passed = ValidateExistingOrAcquiredPassword(ref reason, ref invalidCredentialsSuspected, clientMigrationData, ref reasonCode, out password);
            string message = passed ? Resources.MainPage_PreCheckVerifyPasswordSucceeded
                : localPassword ? (invalidCredentialsSuspected ? Resources.MainPage_PreCheckVerifyLocalPasswordInvalid : Resources.MainPage_PreCheckVerifyLocalPasswordFailed)
                : (invalidCredentialsSuspected ? Resources.MainPage_PreCheckVerifyCRMPasswordInvalid : Resources.MainPage_PreCheckVerifyCRMPasswordFailed);
            OnPreparingVerifyPassword?.Invoke(this, new MilestoneArgs { Message = message, Passed = passed, ValidatedPassword = passed, BringToFront = !passed });
            return Outcome(passed, message, message + " " + reason);
        }

        /// <summary>
        /// Has the main page ask the user for the destination password and waits until the dialog
        /// is closed (or the action is abandoned, as by a sign-out).
        /// </summary>
        private ActionResult RequestUserDestPassword()
        {
            App app = (App)Application.Current;
            app.DetailedDialogActionResults = new DetailedResults();
            app.UserDestPasswordSuccess = false;
            App.AbandonAction = false;
            ProcessHelper.coWaitHandle.Reset();
            App.PromptForUserDestPassword = true;
            app.TakeActionToMainPage();
            while (App.PromptForUserDestPassword && !App.AbandonAction)
            {
                if (!ProcessHelper.coWaitHandle.WaitOne(TimeSpan.FromMinutes(5)))
                {
                    ClientAppLogging.Log("Still waiting for the user to enter the destination password.", TraceEventType.Warning);
                }
            }
            App.PromptForUserDestPassword = false;
            return new ActionResult
            {
                Successful = app.UserDestPasswordSuccess,
                Information = new ActionInformation
                {
                    Status = app.UserDestPasswordSuccess ? Resources.ThePasswordHasBeenValidated : "No valid destination password was entered",
                    DetailedResultsDict = app.DetailedDialogActionResults
                }
            };
        }

        /// <summary>
        /// Uploads the logs (and the .dat files, among them a desktop image when one is asked for)
        /// after writing the diagnostics of the log level to the log.
        /// </summary>
        public ActionResult RetrieveLogs(LogRetrievalData logRetrievalData)
        {
            int logLevel = logRetrievalData == null ? 0 : logRetrievalData.LogLevel;
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _clientOperations.LogAdditionalStuff(logLevel, localAppData, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), TraceEventType.Information);
            if (logRetrievalData != null && logRetrievalData.CaptureDesktopImage)
            {
                try
                {
                    ScreenCapture.CaptureDesktopImage(ApplicationConstants.LocalFiles.ImageFiles.FilePathAndName);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception capturing image", ex, TraceEventType.Error, 7575757);
                }
            }
            return _sharedOperations.RetrieveLogs(localAppData, PersistedClientData.GetUserData().BravoTroUserName, "Log.", "uploads", logLevel);
        }

        /// <summary>
        /// Closes Outlook, deletes its earlier logs when asked (so the logging the service just
        /// switched on or off starts afresh), and opens it again minimized.
        /// </summary>
        public void RestartOutlook(ActionResult result, RestartOutlookData restartOutlook)
        {
            result.Successful = false;
            OutlookProcess.CloseOutlook(true, 60, 3);
            if (restartOutlook != null && restartOutlook.DeleteExistingLogs)
            {
                _sharedOperations.DeleteExistingOutlookLogs(Path.GetTempPath(), PersistedClientData.GetUserData().BravoTroUserName);
            }
            if (OutlookProcess.isOutlookOpen())
            {
                result.Information = new ActionInformation { Status = "Outlook did not close" };
                return;
            }
            result.Successful = OutlookProcess.openOutlook(true, "");
            result.Information = new ActionInformation { Status = result.Successful ? "Outlook restarted" : "Outlook did not start again" };
        }

        #endregion

        #region Passwords and autodiscover

        /// <summary>
        /// Runs Office 365 autodiscover with the destination password (alternate servers too) and
        /// keeps the server and proxy it returns; shows the outcome on the preparing screen.
        /// </summary>
        public ActionResult PerformVerifyAutodiscover()
        {
            lock (_syncLockPerformVerifyAutodiscover)
            {
                OnPreparingVerifyAutodiscover?.Invoke(this, new MilestoneArgs());
                var clientMigrationData = _clientOperations.RefreshClientMigrationDataInMemory;
                string reason;
                int reasonCode;
                Exception autodiscoveryException;
                bool passed = ValidatePasswordAndUpdateSettings(clientMigrationData, _clientOperations.PasswordForDestinationProfile(), "destination",
                    out reason, out reasonCode, out autodiscoveryException, true);
                bool passwordAccepted = passed || !IsInvalidCredentialsCode(reasonCode);
                string message = passed ? Resources.MainPage_PreCheckVerifyAutodiscoverRouteSucceeded
                    : passwordAccepted ? Resources.MainPage_PreCheckVerifyAutodiscoverRouteFailed : Resources.MainPage_PreCheckVerifyAutodiscoverRouteFailedDueToInvalidCredentials;
                OnPreparingVerifyAutodiscover?.Invoke(this, new MilestoneArgs { Message = message, Passed = passed, ValidatedPassword = passwordAccepted, BringToFront = !passed });

                return new ActionResult
                {
                    Successful = passed,
                    Exception = autodiscoveryException,
                    Information = new ActionInformation
                    {
                        Status = passed ? message : message + " " + reason,
                        CredentialResponse = new AutodiscoverResultBase
                        {
                            ActualHttpCode = reasonCode,
                            HttpResultReason = reason,
                            TargetUrl = clientMigrationData.MigrationSettings.ConfigurationSettings.AutodiscoverEndpoint365,
                            AutodiscoverType = AutodiscoverOrigin.Autodiscover_Office365,
                        },
                    }
                };
            }
        }

        /// <summary>
        /// A 401, or the 456 of an account that needs more than a password, means the password was
        /// refused.
        /// </summary>
        private static bool IsInvalidCredentialsCode(int httpCode)
        {
            return httpCode == (int)HttpStatusCode.Unauthorized || httpCode == 456;
        }

        /// <summary>
        /// Tries the passwords the client knows for the migration's Office 365 account, the one a
        /// new profile would get first. The first one autodiscover accepts is kept (see
        /// ValidatePasswordAndUpdateSettings). successfulPW is that password, or on failure the one
        /// a new profile would get; reason and reasonCode tell the last failure, and
        /// invalidCredentialsSuspected is set when a password was refused.
        /// </summary>
        public bool ValidateExistingOrAcquiredPassword(ref string reason, ref bool invalidCredentialsSuspected, ClientMigrationData clientMigrationData, ref int reasonCode, out string successfulPW)
        {
            var configurationSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;
            successfulPW = _clientOperations.PasswordForDestinationProfile();
            var passwords = GetPossiblePasswordsForEmailAndUsername(configurationSettings.EmailAddress365, configurationSettings.UserName365);
            if (passwords.Count == 0)
            {
                reason = "No password is available for " + configurationSettings.EmailAddress365;
                return false;
            }

            foreach (var password in passwords)
            {
                string tryReason;
                int tryCode;
                Exception autodiscoveryException;
                if (ValidatePasswordAndUpdateSettings(clientMigrationData, password, "validated", out tryReason, out tryCode, out autodiscoveryException))
                {
                    successfulPW = password;
                    reasonCode = tryCode;
                    return true;
                }
                reason = tryReason;
                reasonCode = tryCode;
                invalidCredentialsSuspected |= IsInvalidCredentialsCode(tryCode);
            }
            return false;
        }

        /// <summary>
        /// Runs Office 365 autodiscover with the password. When it answers, the server, proxy and
        /// certificate name go into the migration settings, which are saved, and the password is
        /// kept as the local password with pwSource as its method.
        /// </summary>
        public bool ValidatePasswordAndUpdateSettings(ClientMigrationData clientMigrationData, string pwToTry, string pwSource, out string reason, out int reasonCode, out Exception autodiscoveryException, bool includeAlternateAutodiscoverServers = false)
        {
            var configurationSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;
            string server = string.Empty, proxy = string.Empty, certPrinName = string.Empty;
            bool found = ClientAutodiscover.RetrieveOffice365AutodiscoverInformation(configurationSettings.UserName365, pwToTry, configurationSettings.EmailAddress365, configurationSettings.AutodiscoverEndpoint365,
                ref server, ref proxy, ref certPrinName, out reason, out reasonCode, out autodiscoveryException);
            if (!found && includeAlternateAutodiscoverServers && !IsInvalidCredentialsCode(reasonCode))
            {
                found = ClientAutodiscover.RetrieveOffice365AutodiscoverInformationFromAlternateServers(configurationSettings.UserName365, pwToTry, configurationSettings.EmailAddress365, configurationSettings.AutodiscoverEndpoint365,
                    ref server, ref proxy, ref certPrinName, out reason, out reasonCode, out autodiscoveryException);
            }
            if (!found)
            {
                ClientAppLogging.Log($"Password from {pwSource} not validated: {reason}", TraceEventType.Warning);
                return false;
            }

            configurationSettings.ServerURL = server;
            configurationSettings.ProxyServer = proxy;
            configurationSettings.CertPrinName = certPrinName;
            clientMigrationData.SaveDataToFile();
            var clientStateData = _clientOperations.ClientStateDataInMemory;
            if (!clientStateData.UseLocalPassword || clientStateData.LocalPassword != pwToTry)
            {
                _clientOperations.SaveNewLocalPassword(pwToTry, pwSource);
            }
            return true;
        }

        /// <summary>
        /// The passwords the client knows for the account, without repeats: the one a new profile
        /// would get, the server's, and the sign-in password when the user signed in under that
        /// email address or user name (or neither is given).
        /// </summary>
        public List<string> GetPossiblePasswordsForEmailAndUsername(string emailAddress = "", string userName = "")
        {
            var passwords = new List<string>();
            Action<string> add = password =>
            {
                if (!string.IsNullOrEmpty(password) && password != ApplicationConstants.UseSignInPassword && !passwords.Contains(password))
                {
                    passwords.Add(password);
                }
            };
            add(_clientOperations.PasswordForDestinationProfile());
            add(_clientOperations.RefreshClientMigrationDataInMemory?.MigrationSettings?.ConfigurationSettings?.Password365);
            var userData = PersistedClientData.GetUserData();
            bool sameUser = (string.IsNullOrEmpty(emailAddress) && string.IsNullOrEmpty(userName))
                || string.Equals(userData.BravoTroUserName, emailAddress, StringComparison.OrdinalIgnoreCase)
                || string.Equals(userData.BravoTroUserName, userName, StringComparison.OrdinalIgnoreCase);
            if (sameUser && userData.BravoTroPassword != null && !userData.BravoTroPassword.StartsWith("ORGKEY: "))
            {
                add(userData.BravoTroPassword);
            }
            return passwords;
        }

        /// <summary>
        /// Finds credentials Office 365 autodiscover accepts for the request's account: its own
        /// password, or else each password the client knows; the one found is put in the request.
        /// </summary>
        public AutodiscoverResultBase Autodiscover_ObtainValidCredentials(ClientMigrationData clientMigrationData, IAutodiscoverVectorRequest request)
        {
            var configurationSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;
            var passwords = string.IsNullOrEmpty(request.UserPassword)
                ? GetPossiblePasswordsForEmailAndUsername(request.EmailAddress, request.UserName)
                : new List<string> { request.UserPassword };
            var result = new AutodiscoverResultBase { TargetUrl = configurationSettings.AutodiscoverEndpoint365, AutodiscoverType = AutodiscoverOrigin.Autodiscover_Office365 };
            foreach (var password in passwords)
            {
                string server = string.Empty, proxy = string.Empty, certPrinName = string.Empty, reason;
                int httpCode;
                Exception autodiscoveryException;
                bool found = ClientAutodiscover.RetrieveOffice365AutodiscoverInformation(request.UserName, password, request.EmailAddress, configurationSettings.AutodiscoverEndpoint365,
                    ref server, ref proxy, ref certPrinName, out reason, out httpCode, out autodiscoveryException);
                result.ActualHttpCode = httpCode;
                result.HttpResultReason = reason;
                if (found)
                {
                    request.UserPassword = password;
                    result.ResponseServer = server;
                    result.ResponseProxy = proxy;
                    result.ResponseCertPrinName = certPrinName;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// How many of the passwords the client knows for the migration's account Office 365
        /// accepts.
        /// </summary>
        public int TestBletchley()
        {
            var configurationSettings = _clientOperations.RefreshClientMigrationDataInMemory.MigrationSettings.ConfigurationSettings;
            int accepted = 0;
            foreach (var password in GetPossiblePasswordsForEmailAndUsername(configurationSettings.EmailAddress365, configurationSettings.UserName365))
            {
                string reason = string.Empty;
                int reasonCode = 0;
                if (_clientOperations.ValidateCredentialsViaOffice365Autodiscover(configurationSettings.UserName365, configurationSettings.EmailAddress365, configurationSettings.AutodiscoverEndpoint365, password, ref reason, ref reasonCode))
                {
                    accepted++;
                }
            }
            return accepted;
        }

        public bool SetCredentialsForEmail(string emailAddress, string autodiscoverEndpoint, string pwvalue, string outlookMajorVersion, bool writeover, ref string reason)
        {
            return new ClientCredManager().SafeSetEmailCredentials(emailAddress, autodiscoverEndpoint, pwvalue, outlookMajorVersion, writeover, ref reason);
        }

        public string GetDomainFromEmailAddress(string emailAddress)
        {
            return ClientAutodiscover.GetDomainFromEmailAddress(emailAddress);
        }

        #endregion

        #region Reports and the preparing screen

        public ActionResult SendIssueReport(IssueReport issueReport)
        {
            return _clientOperations.SendIssueReport(issueReport);
        }

        public void SendIssueReport(string title, StringBuilder issueText)
        {
            var issueReport = new IssueReport(title, false);
            if (issueText.Length > 0)
            {
                issueReport.AddIssue(issueText.ToString());
            }
            _clientOperations.SendIssueReport(issueReport);
        }

        public ActionResult SendMigrationUpdate(MigrationUpdate migrationUpdate)
        {
            return _clientOperations.SendMigrationUpdate(migrationUpdate);
        }

        public bool ReportProfileAndStoreSelections(string sProfileName, string sStoreName, string sStoreType, int? iStoreSize, int? iRulesCount, int? iAdditionalConnectionsCount)
        {
            return ReportProfileAndStoreSelections(sProfileName, sStoreName, sStoreType, iStoreSize, iRulesCount, iAdditionalConnectionsCount, 1);
        }

        /// <summary>
        /// Posts the profile and store chosen to the server, trying up to maxRetries times five
        /// seconds apart; true once the server has taken it.
        /// </summary>
        public bool ReportProfileAndStoreSelections(string sProfileName, string sStoreName, string sStoreType, int? iStoreSize, int? iRulesCount, int? iAdditionalConnectionsCount, int maxRetries)
        {
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    var reply = WebServiceClient.PostProfileAndStore(new PostProfileAndStoreRequest(_clientOperations.GetUserToken(), _clientOperations.GetPCToken(),
                        sProfileName, sStoreName, sStoreType, iStoreSize, iRulesCount, iAdditionalConnectionsCount));
                    if (reply.ErrorMessage == null && (reply.Message as PostCompletion)?.PostSuccessful == true)
                    {
                        return true;
                    }
                    ClientAppLogging.Log($"Profile and store selection not taken by the server (attempt {attempt}): {reply.ErrorMessage?.Description}", TraceEventType.Warning);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log($"Exception reporting profile and store selection (attempt {attempt})", ex, TraceEventType.Error, 1000076);
                }
                if (attempt < maxRetries)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            }
            return false;
        }

        /// <summary>
        /// Captures the autocomplete items and signatures of the source profile before migration.
        /// </summary>
        public bool CaptureEmailDataFromSourceProfile(string sourceProfileName)
        {
            string reason = string.Empty;
            bool captured = MigrationEngineProxy.CaptureEmailData(sourceProfileName, null, 0, ref reason);
            if (!captured)
            {
                ClientAppLogging.Log($"Email data of profile '{sourceProfileName}' not captured: {reason}", TraceEventType.Warning);
            }
            return captured;
        }

        /// <summary>
        /// Tells the main page that something the preparing screen showed as an issue may be
        /// fixed, so it runs the preparing sequence again.
        /// </summary>
        public void FixedPreparingError(string message, bool? passed = null, bool? bringToFront = null)
        {
            ClientAppLogging.Log($"FixedPreparingError: {message}", TraceEventType.Verbose);
            OnFixedPreparingError?.Invoke(this, new MilestoneArgs { Message = message, Passed = passed, BringToFront = bringToFront });
        }

        /// <summary>
        /// Shows profile creation on the preparing screen: an empty message while it runs, then its
        /// outcome.
        /// </summary>
        private void UpdateProfileCreationOnPreparingScreen(string message, bool passed, bool bringToFront)
        {
            OnPreparingProfileCreation?.Invoke(this, new MilestoneArgs { Message = message, Passed = passed, BringToFront = bringToFront });
        }

        private void UpdateStatusInDetailedResults(DetailedResults detailedResults, string key, string value)
        {
            try
            {
                detailedResults.AddOrUpdate(key, value);
            }
            catch (Exception ex)
            {
                // Logged once, so a broken results object does not flood the log.
                if (!loggedUpdateStatusExceptionOnce)
                {
                    ClientAppLogging.Log($"Exception in UpdateStatusInDetailedResults {key} => {value}", ex, TraceEventType.Error, 7575757);
                    loggedUpdateStatusExceptionOnce = true;
                }
            }
        }

        #endregion
    }
}
