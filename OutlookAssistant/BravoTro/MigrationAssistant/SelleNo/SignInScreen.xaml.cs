/*
 * Drives the sign-in page. The constructor prepares the controls, fills in a saved user name and
 * checks connectivity and the organization-key retry window, and Page_Loaded raises a sign-in
 * notification while nobody is signed in. SignIn_Executed validates both fields on the UI thread,
 * copies trimmed values into _signInInfo and starts a BackgroundWorker whose DoWork handler
 * registers the user and stores the outcome in _registrationResult. The completion handler reads
 * that shared field back on the UI thread. On success it tags logging with user and machine,
 * updates app state, waits two seconds, dispatches a signed-in audit event and navigates to
 * MainPage; on failure it maps the error code to a message and re-enables the button.
 */
using Ninject;
using GALLANIX.Common.Types;
using GALLANIX.RALDEZO.EventManagement;
using Hardcodet.Wpf.TaskbarNotification;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Common.Constants;
using CommonResources = BravoTro.MigrationAssistant.Common.Properties.Resources;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using SelleNo;
using CYDATIA.Client.Events.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GALLANIX.RALDEZO.Common.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;

namespace BravoTro.MigrationAssistant.SelleNo
{
    /// <summary>
    /// Interaction logic for SignInScreen.xaml.
    /// </summary>
    public partial class SignInScreen : Page
    {
        /// <summary>
        /// This is the background worker that is used to perform the sign-in.
        /// </summary>
        BackgroundWorker _bgWorker;

        /// <summary>
        /// Holds the user sign-in information such as user name and password or organization key.
        /// </summary>
        private UserSignInInfo _signInInfo;

        /// <summary>
        /// Written by bgWorker_SignIn on the worker thread and read by _bgWorker_SignInCompleted.
        /// It stays null when the registration call did not return a result, including when it
        /// threw.
        /// </summary>
        private RegistrationResult _registrationResult;

        /// <summary>
        /// Will let us speak to the API from other classes by spreading the API.
        /// </summary>
        private IKernel _kernel;
        /// <summary>
        /// _clientOperations performs registration and reports sign-in and migration state.
        /// _clientActions is only handed on to ProfileSelection. _sharedOperations is asked to
        /// StartOutlookAssistantSCMIfNeeded.
        /// </summary>
        private IClientOperations _clientOperations;
        private IClientActions _clientActions;
        private ISharedOperations _sharedOperations;

        /// <summary>
        /// Any exception while setting up the controls is logged and swallowed, so the main window
        /// is still shown and focused after the try block even if setup stopped partway.
        /// </summary>
        public SignInScreen(IKernel kernel, IClientOperations clientOperations, IClientActions clientActions, ISharedOperations sharedOperations)
        {
            try
            {
                _kernel = kernel;
                _clientOperations = clientOperations;
                _clientActions = clientActions;
                _sharedOperations = sharedOperations;

                InitializeComponent();

                // The worker is created once and reused for every attempt. DoWork runs off the UI
                // thread, while RunWorkerCompleted is raised back on the UI thread because
                // RunWorkerAsync is called from it.
                _bgWorker = new BackgroundWorker();
                _bgWorker.DoWork += bgWorker_SignIn;
                _bgWorker.RunWorkerCompleted += _bgWorker_SignInCompleted;

                // Both result boxes and the spinner start hidden and the button starts enabled,
                // the same state the failure path restores after an unsuccessful attempt.
                InvalidLoginBox.Visibility = Visibility.Hidden;
                ValidLoginBox.Visibility = Visibility.Hidden;

                NextStepSpinner.Visibility = Visibility.Collapsed;
                SignInNextButton.IsEnabled = true;
                SignInNextButton.Opacity = 1.0;

                ResetYourPassword.Visibility = Visibility.Collapsed;
                PrivacyPolicyMenuItem.Visibility = Visibility.Visible;
                AboutMenuItem.Visibility = Visibility.Visible;

                // Called without arguments, so only a stored user name is used; the search for a
                // unique address on the PC is not tried here.
                LoadUserNamePassword();

                string errorText;

                // The network checks run synchronously while the page is constructed; a failing
                // check puts its reason in InvalidLogin before the user has typed anything.
                if (!RegistrationIsPossible(out errorText))
                {
                    InvalidLogin.Text = errorText;
                    InvalidLogin.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception when loading sign in screen", ex);
            }

            ClientAppLogging.Log("ShowAndFocusMainWindow with sign in screen (if migration not complete)");
            App.Instance.ShowAndFocusMainWindow(false);
        }


        /// <summary>
        /// Attempts to show any saved user name so the user will not have to type it again.
        /// </summary>
        private void LoadUserNamePassword(bool attemptToFindUniqueEmailAddress = false)
        {
            try
            {
                // Pre-fills the user name only when the stored user data exists and has a
                // non-empty name; an exception from the store is only logged.
                SKUserData userData = App.RefreshUserStore;

                if (userData != null)
                {
                    if (!string.IsNullOrEmpty(userData.BravoTroUserName))
                    {
                        UserNameInput.Text = userData.BravoTroUserName;
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception when loading userstore", ex);
            }


            // The PC-wide search is a fallback: it runs only when the caller asked for it and the
            // field is still empty after the store was read, which includes the case where reading
            // the store threw.
            if (string.IsNullOrEmpty(UserNameInput.Text) && attemptToFindUniqueEmailAddress)
            {
                UserNameInput.Text = FindUniqueEmailAddressOnPC();
            }
        }

        /// <summary>
        /// This method gets called when the page first loads.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The Contains check keeps a repeated page load from adding the login notification
            // twice. The delegate handed to the starter fetches a fresh IoT token for whatever
            // user data it receives; the same call is made again after a successful sign-in.
            if (!_clientOperations.AUserIsCurrentlySignedIntoApp && !_clientOperations.UserMigrationHasCompleted)
            {
                if (!App.Notifications.Contains(CommonResources.App_LoginRequired))
                {
                    App.AddNotification(CommonResources.App_LoginRequired, CommonResources.App_PleaseSignIn);
                }

                _sharedOperations.StartOutlookAssistantSCMIfNeeded((userData) => { return _clientOperations.GetNewIoTToken(userData); });
            }
        }

        /// <summary>
        /// Stops at the first failing check and returns false with a user-facing reason in
        /// errorString. The order is: internet connection, reachability of the web service, then
        /// the organization-key retry window.
        /// </summary>
        private bool RegistrationIsPossible(out string errorString)
        {
            if (!App.IsConnectedToInternet)
            {
                errorString = CommonResources.ErrorDialog_UnableToEstablishConnection;
                ClientAppLogging.Log("Unable to sign in when not connected to the Internet");
                return false;
            }

            if (!NetworkHelper.IsCydatiaServiceReachable(out errorString, out HttpStatusCode responseCode))
            {
                ClientAppLogging.Log(string.Format("Unable to connect to {0}: {1} (HttpCode {2})", ApplicationConstants.WebServiceEndPoints.WebServiceBaseUrl, errorString, responseCode));
                return false;
            }

            // Blocks only when an organization key is installed and the stored retry deadline is
            // still ahead. For example, a deadline of 10:00 UTC checked at 09:00 UTC returns false
            // with a message naming the current Windows user. If ClientStateDataInMemory is null,
            // the lifted comparison yields false and this check passes.
            if (!string.IsNullOrEmpty(InstallationHelper.OrganizationKey) && _clientOperations.ClientStateDataInMemory?.RetryOrgKeyRegistrationUntilDateTime > DateTime.UtcNow)
            {
                errorString = string.Format(CommonResources.OrganizationKeyRegistrationHasFailedToMatchUserName, _clientOperations.CurrentWindowsUserName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fires on successful execution of a command defined in Xaml.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SignIn_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Sync the ShowPassword if checked.
                if (ShowPassword.IsChecked != null)
                {
                    // While the clear-text box is shown, typing goes into PasswordInputClear, so
                    // its text is copied into PasswordInput before the checks below read
                    // PasswordInput.Password.
                    if ((bool)ShowPassword.IsChecked)
                    {
                        PasswordInput.Password = PasswordInputClear.Text;
                    }
                }

                // Check rules to make sure we have something to validate and password fields are not empty.
                if (string.IsNullOrEmpty(UserNameInput.Text))
                {
                    InvalidLogin.Text = CommonResources.SignInScreen_LoginInstruction;
                    InvalidLoginBox.Visibility = Visibility.Visible;
                    ValidLoginBox.Visibility = Visibility.Hidden;
                    UserNameInput.Template = ((ControlTemplate)Application.Current.Resources["TextBoxErrorControlTemplate"]);
                    PasswordInput.Template = ((ControlTemplate)Application.Current.Resources["PasswordBoxBaseControlTemplate"]);
                    return;
                }
                else if (string.IsNullOrEmpty(PasswordInput.Password))
                {
                    InvalidLogin.Text = CommonResources.SignInScreen_LoginInstruction;
                    InvalidLoginBox.Visibility = Visibility.Visible;
                    ValidLoginBox.Visibility = Visibility.Hidden;
                    UserNameInput.Template = ((ControlTemplate)Application.Current.Resources["TextBoxBaseControlTemplate"]);
                    PasswordInput.Template = ((ControlTemplate)Application.Current.Resources["PasswordBoxErrorControlTemplate"]);
                    return;
                }
                else if (!EmailAddress.IsValid(UserNameInput.Text) && !PasswordInput.Password.StartsWith(@"ORGKEY:"))
                {
                    InvalidLogin.Text = CommonResources.SignInScreen_LoginInstruction;
                    InvalidLoginBox.Visibility = Visibility.Visible;
                    ValidLoginBox.Visibility = Visibility.Hidden;
                    UserNameInput.Template = ((ControlTemplate)Application.Current.Resources["TextBoxErrorControlTemplate"]);
                    PasswordInput.Template = ((ControlTemplate)Application.Current.Resources["PasswordBoxBaseControlTemplate"]);
                    return;
                }
                else
                {
                    // The button is disabled and dimmed, and both templates are reset, before the
                    // worker starts. This stops the button from being pressed again during the
                    // request and clears any earlier error highlight.
                    SignInNextButton.IsEnabled = false;
                    InvalidLoginBox.Visibility = Visibility.Hidden;
                    ValidLoginBox.Visibility = Visibility.Hidden;
                    SignInNextButton.Opacity = 0.4;
                    UserNameInput.Template = ((ControlTemplate)Application.Current.Resources["TextBoxBaseControlTemplate"]);
                    PasswordInput.Template = ((ControlTemplate)Application.Current.Resources["PasswordBoxBaseControlTemplate"]);
                }

                // The values are captured here on the UI thread because the worker reads
                // _signInInfo and never the controls, which belong to the UI thread.
                _signInInfo = new UserSignInInfo
                {
                    UserName = TrimmedInput(UserNameInput.Text),
                    pwOrOrgKey = TrimmedInput(PasswordInput.Password),
                };

                NextStepSpinner.Visibility = Visibility.Visible;
                // If an earlier attempt is still running, no new one starts and the busy message
                // is shown instead; the spinner has already been made visible.
                if (!_bgWorker.IsBusy)
                {
                    _bgWorker.RunWorkerAsync();
                }
                else
                {
                    InvalidLogin.Text = CommonResources.SignInScreen_ServerIsBusy;
                    InvalidLogin.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception occurred on saving sign in info", ex);
                Uri uri = new Uri("Error.xaml", UriKind.Relative);
            }
        }

        /// <summary>
        /// Trims the given input if the input is not null, which facilitates copy and paste from emails.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>Trimmed input string if not null, else Empty.</returns>
        private string TrimmedInput(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }
            else
            {
                return input.Trim();
            }
        }

        /// <summary>
        /// Will try to initialize the user by signing them in.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DoWorkEventArgs" /> instance containing the event data.</param>
        private void bgWorker_SignIn(object sender, DoWorkEventArgs e)
        {
            // Cleared first so that an exception inside RegisterUser leaves null rather than the
            // previous attempt's result. BackgroundWorker catches that exception, and the
            // completion handler then treats null as a failed sign-in.
            _registrationResult = null;

            string userName = _signInInfo.UserName;

            // UniqueMachineID is what gets logged and passed to RegisterUser as the machine
            // address; the completion handler separately logs ConcatenatedMACAddressList.
            string macAddress = MachineHelper.UniqueMachineID;

            string currentWindowsUserName = _clientOperations.CurrentWindowsUserName;

            ClientAppLogging.Log(string.Format("Register user '{0}' on machine '{1}' under this Windows User Name '{2}'.", userName, macAddress, currentWindowsUserName));

            // Register this user with the API.
            _registrationResult = _clientOperations.RegisterUser(userName, _signInInfo.pwOrOrgKey, macAddress, currentWindowsUserName);
        }

        /// <summary>
        /// Gets the e mail address for whom this app was installed asking admin to confirm all associated machines.
        /// </summary>
        private string FindUniqueEmailAddressOnPC()
        {
            // Returns whatever value the ProfileSelection call leaves in foundEmailAddress by
            // reference, which starts as an empty string.
            string foundEmailAddress = "";
            ProfileSelection profiles = new ProfileSelection(_clientOperations, _clientActions);
            profiles.FindUniqueEmailAddressOnPC(ref foundEmailAddress, true);

            return foundEmailAddress;
        }

        /// <summary>
        /// Turns a failed result into message text. A null result yields SignInAgain1, a result
        /// carrying an Error is mapped by its ErrorCode, and a result without an Error yields
        /// SignInAgain10. Each branch logs a warning.
        /// </summary>
        private static string GetLoginErrorText(RegistrationResult regResult)
        {
            string txt;
            if (regResult == null)
            {
                ClientAppLogging.Log(string.Format("Unsuccessful regResult is null."), TraceEventType.Warning, 0);
                txt = CommonResources.SignInScreen_SignInAgain1;
            }
            else if (regResult.Error != null)
            {
                // Example: ErrorCode 1001 gives the invalid-credentials message, and the caller
                // also marks the password field. Codes 1013 and 1014 reuse the SignInAgain11 text
                // with a suffix naming the check, and unlisted codes fall back to SignInAgain1.
                switch (regResult.Error.ErrorCode)
                {
                    case 1000:
                        txt = CommonResources.SignInScreen_EmailNotFound;
                        break;
                    case 1001:
                        txt = CommonResources.SignInScreen_InvalidCredentials;
                        break;
                    case 1002:
                        txt = CommonResources.SignInScreen_NotLicensed2;
                        break;
                    case 1003:
                        txt = txt = CommonResources.SignInScreen_NotLicensed;
                        break;
                    case 1004:
                        txt = CommonResources.SignInScreen_MigrationOrderCancel;
                        break;
                    case 1005:
                        txt = CommonResources.SignInScreen_DeprecatedVersion;
                        break;
                    case 1010:
                        txt = CommonResources.SignInScreen_EmailNotInOrder;
                        break;
                    case 1011:
                        txt = CommonResources.SignInScreen_SignInAgain11;
                        break;
                    case 1012:
                        txt = CommonResources.SignInScreen_SignInAgain12;
                        break;
                    case 1013:
                        txt = CommonResources.SignInScreen_SignInAgain11 + " (ZentaFen)";
                        break;
                    case 1014:
                        txt = CommonResources.SignInScreen_SignInAgain11 + " (Source Verification)";
                        break;
                    case 6666:
                        txt = CommonResources.SignInScreen_SignInAgain7;
                        break;
                    case 88888:
                        txt = CommonResources.SignInScreen_SignInAgain8;
                        break;
                    case 99999:
                        txt = CommonResources.SignInScreen_SignInAgain9;
                        break;
                    default:
                        txt = CommonResources.SignInScreen_SignInAgain1;
                        break;
                }

                ClientAppLogging.Log(string.Format("LoginText: {0}", txt), TraceEventType.Warning, 0);
            }
            else
            {
                ClientAppLogging.Log(string.Format("Unsuccessful registration, but regResult.Error is null. Success = {0}. Information = {1}, error Code = {2}",
                    regResult.Successful.ToString(), regResult.Information, regResult.Error?.ErrorCode), TraceEventType.Warning, 0);
                txt = txt = CommonResources.SignInScreen_SignInAgain10;
            }

            return txt;
        }

        /// <summary>
        /// Fires when the sign-in action has been completed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RunWorkerCompletedEventArgs" /> instance containing the event data.</param>
        private async void _bgWorker_SignInCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread. Because the method is async void, the two-second await below
            // leaves the UI thread free and the rest of the success path resumes on it afterwards.
            string email = _signInInfo.UserName;
            string mac = MachineHelper.ConcatenatedMACAddressList;

            // Success needs both a non-null result and Successful set; every other case goes to
            // the failure branch.
            if (_registrationResult != null && _registrationResult.Successful)
            {
                // From here on, log output carries the signed-in email as context and the MAC
                // address list as prefix.
                LogManager.LogContext = email;
                LogManager.LogPrefix = mac;

                // Removing each key before adding it leaves the entry holding this sign-in's
                // value, even when an earlier sign-in already stored one.
                LogManager.ContextVariables.Remove("BravoTroUser");
                LogManager.ContextVariables.Add("BravoTroUser", email);

                LogManager.ContextVariables.Remove("MachineID");
                LogManager.ContextVariables.Add("MachineID", MachineHelper.UniqueMachineID);

                ClientAppLogging.Log("Registration of " + email + " completed on MACAddress " + mac + " on MachineID " + MachineHelper.UniqueMachineID + ".");
                App.RemoveNotification(CommonResources.App_LoginRequired);

                UserNameInput.Template = ((ControlTemplate)Application.Current.Resources["TextBoxBaseControlTemplate"]);
                PasswordInput.Template = ((ControlTemplate)Application.Current.Resources["PasswordBoxBaseControlTemplate"]);

                ValidLoginBox.Visibility = Visibility.Visible;
                InvalidLoginBox.Visibility = Visibility.Hidden;
                SignInNextButton.IsEnabled = false;
                SignInNextButton.Opacity = 0.4;

                // Asks WPF to re-evaluate CanExecute for all commands, so command-bound controls
                // pick up the enabled-state changes made above.
                CommandManager.InvalidateRequerySuggested();

                // App state changes only when the state returned by registration differs from the
                // current App.state.
                if (App.state != _registrationResult.NewState)
                {
                    (System.Windows.Application.Current as App).SetAppState(_registrationResult.NewState);
                }

                _sharedOperations.StartOutlookAssistantSCMIfNeeded((userData) => { return _clientOperations.GetNewIoTToken(userData); });

                ClientAppLogging.Log("Signed in: Now let 2 seconds pass before changing the state and display to SignedIn'.");
                // The "Signed in" box was made visible just above, so this two-second pause keeps
                // it on screen before the audit event is sent and the page moves on to MainPage.
                // The pause is awaited, so the UI thread stays free to render the box during it.
                await System.Threading.Tasks.Task.Delay(2000);

                // The audit event carries the PC token from persisted user data, a new correlation
                // id for each sign-in and the current UTC time. It is dispatched through an
                // IEventDispatcher resolved from the kernel before navigation to MainPage.
                var evt = new CydatiaClientSignedInAuditEvent(PersistedClientData.GetUserData().PCToken)
                {
                    CorrelationId = Guid.NewGuid(),
                    Environment = AppSettings.Environment,
                    EventTime = DateTime.UtcNow,
                    MachineName = MachineHelper.UniqueMachineID,
                    Message = "Succesfully signed in as " + _signInInfo.UserName,
                    Severity = EventSeverity.Information,
                    Origin = EventOrigin.CydatiaClient,
                    OutlookVersion = OfficeHelper.LastDeterminedOutlookVersion
                };

                _kernel.Get<IEventDispatcher>().Dispatch(evt);
                App.NavigateTo<MainPage>();
            }
            else
            {
                InvalidLogin.Text = GetLoginErrorText(_registrationResult);
                InvalidLoginBox.Visibility = Visibility.Visible;
                ValidLoginBox.Visibility = Visibility.Hidden;

                // Only ErrorCode 1000 highlights the user name field and only 1001 highlights the
                // password field. Both fields were reset to base templates before the worker
                // started, so other codes leave neither highlighted. The null-conditional
                // operators keep a null result or a missing Error from throwing.
                if (_registrationResult?.Error?.ErrorCode == 1000)
                {
                    UserNameInput.Template = ((ControlTemplate)Application.Current.Resources["TextBoxErrorControlTemplate"]);
                }
                else if (_registrationResult?.Error?.ErrorCode == 1001)
                {
                    PasswordInput.Template = ((ControlTemplate)Application.Current.Resources["PasswordBoxErrorControlTemplate"]);
                }

                // The spinner is hidden and the button restored so the user can correct the input
                // and try again.
                NextStepSpinner.Visibility = Visibility.Collapsed;
                SignInNextButton.IsEnabled = true;
                SignInNextButton.Opacity = 1.0;

                CommandManager.InvalidateRequerySuggested();

                // A failed result can still carry a new app state, which is applied when it
                // differs from the current one; a null result changes nothing.
                if (_registrationResult != null && App.state != _registrationResult.NewState)
                {
                    (System.Windows.Application.Current as App).SetAppState(_registrationResult.NewState);
                }
            }
        }

        /// <summary>
        /// Will show the password on the password field.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void ShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            // The masked box and a plain text box are swapped in place, and the value is copied
            // across so both hold the same text at the moment of the switch.
            PasswordInput.Visibility = Visibility.Hidden;
            PasswordInputClear.Visibility = Visibility.Visible;

            PasswordInputClear.Text = PasswordInput.Password;
        }

        /// <summary>
        /// Will hide the password when unchecked is clicked and the field is toggled.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            PasswordInput.Visibility = Visibility.Visible;
            PasswordInputClear.Visibility = Visibility.Hidden;
            // Copies back any edits made while the plain text was visible, so PasswordInput again
            // holds the current value.
            PasswordInput.Password = PasswordInputClear.Text;
        }

        /// <summary>
        /// Handles the TextChanged event of the UserNameInput control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TextChangedEventArgs" /> instance containing the event data.</param>
        private void UserNameInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Hides an earlier error as soon as the user edits the name or focuses the password
            // field.
            InvalidLoginBox.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Handles the GotFocus event of the PasswordInput control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void PasswordInput_GotFocus(object sender, RoutedEventArgs e)
        {
            InvalidLoginBox.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Handles the Click event of the CloseButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ClientAppLogging.Log(string.Format("Closing MainPage."));
            App.CloseNavigationWindow();
        }

        private void OpenPasswordResetPage_Click(object sender, RoutedEventArgs e)
        {
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens or closes the clicked button's context menu, placed directly below the button.
            Button btn = (Button)sender;
            (btn).ContextMenu.IsEnabled = true;
            btn.ContextMenu.PlacementTarget = sender as Button;
            btn.ContextMenu.Placement = PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = !btn.ContextMenu.IsOpen;
            btn.ContextMenu.Closed += new System.Windows.RoutedEventHandler(this.ContextMenu_Closed);
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
        }

        private void PrivacyPolicyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Opens the privacy policy address with the system's default handler through
            // Process.Start.
            Process.Start("http://www.vendor.example/Privacy-Policy");
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // App.EndIdleWait is set before the About dialog is shown. After ShowDialog returns,
            // the organization-key registration retry is reset for
            // ApplicationConstants.NUM_DAYS_TO_RESET_ORGKEYREGISTRATION days.
            App.EndIdleWait = true;
            App.ShowDialog<AboutDialog>(this);

            _clientOperations.ResetRegisterOrganizationUserRetryForNumberOfDays(ApplicationConstants.NUM_DAYS_TO_RESET_ORGKEYREGISTRATION);
        }

        private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            App.ShowDialog<HelpDialog>(this);
        }

        /// <summary>
        /// Filled once per attempt in SignIn_Executed with trimmed values. pwOrOrgKey holds either
        /// a password or a value starting with ORGKEY:, and both are passed as they stand to
        /// RegisterUser.
        /// </summary>
        private class UserSignInInfo
        {
            internal string UserName { get; set; }

            internal string pwOrOrgKey { get; set; }
        }
    }
}
