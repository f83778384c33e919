/*
 * Prompts for the destination account password and checks it off the UI thread. Save hands the
 * entered text to a BackgroundWorker. Its work handler validates the password through the client
 * operations autodiscover call. On success it stores the password locally, in the in-memory
 * configuration and on file; on failure it records the reason in the application's detailed
 * results. Results reach the UI through the Dispatcher, and the completion handler then reads
 * whether the error box is visible to choose between the finished layout and re-enabling Save, so
 * that box's visibility acts as the shared success flag.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Diagnostics;

using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.ClientFramework;
using GALLANIX.Common.Types;
using App = global::SelleNo.App;
using Res = BravoTro.MigrationAssistant.Common.Properties.Resources;

namespace BravoTro.MigrationAssistant.SelleNo
{
    /// <summary>
    /// Interaction logic for UserDestPasswordDialog.xaml
    /// </summary>
    public partial class UserDestPasswordDialog : Window
    {
        /// <summary>
        /// Supplies the in-memory migration data, credential validation and local password saving;
        /// it is used from the worker thread.
        /// </summary>
        private IClientOperations _clientOperations;
        /// <summary>
        /// Runs one validation at a time; Save checks IsBusy before starting it.
        /// </summary>
        private BackgroundWorker _bgWorker;

        public UserDestPasswordDialog(IClientOperations clientOperations)
        {
            _clientOperations = clientOperations;
            InitializeComponent();

            // Handlers are attached once here, so every Save reuses the same worker.
            _bgWorker = new BackgroundWorker();
            _bgWorker.DoWork += bgWorker_ValidateAndSavePassword;
            _bgWorker.RunWorkerCompleted += _bgWorker_RunWorkerCompleted;

            // Initial layout: the entry fields and Cancel are shown, and Close stays hidden until
            // a password has been saved.
            CancelButton.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Hidden;
            SaveButton.IsEnabled = true;
            
            SettingsInstruction.Visibility = Visibility.Visible;            
            PasswordText.Visibility = Visibility.Visible;
            PasswordInput.Visibility = Visibility.Visible;
            PasswordInputClear.Visibility = Visibility.Collapsed;
            ShowPassword.Visibility = Visibility.Visible;
            App app = ((App)Application.Current);
            // Recorded up front so that closing the dialog without a successful save leaves this
            // reason; a failed validation replaces it with the validator's message.
            app.DetailedDialogActionResults.AddOrUpdate("Reason", "User cancelled before providing a valid password");
            try
            {
                InvalidLoginBox.Visibility = Visibility.Collapsed;
                ValidLoginBox.Visibility = Visibility.Collapsed;
                ActiveSpinner.Visibility = Visibility.Hidden;
            }
            catch (Exception e)
            {
                // Any failure here turns the dialog into an error display, with Cancel as the way
                // out.
                ClientAppLogging.Log("Exception when loading user dest password screen", e, TraceEventType.Error, 2600001);
                InvalidLogin.Text = Res.InvalidLogin_The_application_encountered_an_error_Please_contact_support_for_assistance;
                InvalidLoginBox.Visibility = Visibility.Visible;
                ValidLoginBox.Visibility = Visibility.Collapsed;
                CancelButton.Visibility = Visibility.Visible;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ClientAppLogging.Log("UserDestPasswordDialog Window_Loaded event", TraceEventType.Verbose, 0);

            // Takes the main window's size and centres over it; for example, main Left 100, Width
            // 1000 and an ActualWidth of 800 give Left = 100 + 100 = 200. With no main window, the
            // size and position from XAML stay.
            Window win = Application.Current.MainWindow;
            if (win != null)
            {
                Width = win.ActualWidth;
                Height = win.ActualHeight;
                Left = win.Left + (win.Width - ActualWidth) / 2;
                Top = win.Top + (win.Height - ActualHeight) / 2;
            }
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ClientAppLogging.Log("User clicked Close on UserDestPassword Page", TraceEventType.Verbose, 0);

            // Setting DialogResult closes a dialog shown with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ClientAppLogging.Log("User clicked Save on UserDestPassword Page", TraceEventType.Verbose, 0);

            // When the clear-text box is showing it holds the latest edits, so its text is copied
            // into the PasswordBox, which is the only source read below.
            if (ShowPassword.IsChecked.HasValue)
            {
                if (ShowPassword.IsChecked.Value)
                {
                    PasswordInput.Password = PasswordInputClear.Text;
                }
            }

            // Whitespace-only input is rejected here; the untrimmed password is passed on and
            // trimmed again in the worker.
            if (String.IsNullOrEmpty(PasswordInput.Password.Trim()))
            {
                InvalidLogin.Text = Res.InvalidLogin_Please_enter_a_password;
                InvalidLoginBox.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                // A second Save while validation runs is ignored; Save is also disabled until the
                // completion handler re-enables it after a failure.
                if (!_bgWorker.IsBusy)
                {
                    ActiveSpinner.Visibility = Visibility.Visible;
                    InvalidLoginBox.Visibility = Visibility.Collapsed;
                    ValidLoginBox.Visibility = Visibility.Collapsed;
                    SaveButton.IsEnabled = false;

                    _bgWorker.RunWorkerAsync(PasswordInput.Password);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception occurred on saving user dest password", ex, TraceEventType.Error, 2600002);
                CancelButton.Visibility = Visibility.Visible;
            }
        }

        private void bgWorker_ValidateAndSavePassword(object sender, DoWorkEventArgs e)
        {
            try
            {
                ClientMigrationData clientMigrationDataInMemory = _clientOperations.ClientMigrationDataInMemory;
                // A missing address or user name throws into the catch below, which shows the
                // generic contact-support error instead of attempting validation.
                if (clientMigrationDataInMemory.MigrationSettings.ConfigurationSettings.EmailAddress365 == null ||
                    clientMigrationDataInMemory.MigrationSettings.ConfigurationSettings.UserName365 == null)
                {
                    throw new Exception("missing configuration setting.");
                }

                BravoTro.MigrationAssistant.WebServiceObjects.ConfigurationSettings configSettings =
                    clientMigrationDataInMemory.MigrationSettings.ConfigurationSettings;

                //Remove surrounding whitespace
                string enteredPassword = ((string)e.Argument).Trim();
                // Re-entering the saved password is only logged; validation still runs.
                if (configSettings.Password365 == enteredPassword)
                {
                    ClientAppLogging.Log("New password is the same as the previously saved one.", TraceEventType.Verbose, 0);
                }

                string invalidLoginMessage = "";                    
                ClientAppLogging.Log("UserDestPassword bgWorker calling save profile selections", TraceEventType.Verbose, 0);

                int reasonVal = 0;
                DetailedResults drs = ((App)Application.Current).DetailedDialogActionResults;
                // On failure the call fills invalidLoginMessage by reference, and that text
                // becomes the recorded reason.
                if (_clientOperations.ValidateCredentialsViaOffice365Autodiscover(configSettings.UserName365,
                        configSettings.EmailAddress365, configSettings.AutodiscoverEndpoint365, enteredPassword, 
                        ref invalidLoginMessage, ref reasonVal))
                {
                    // Order on success: store the password locally, update the in-memory settings,
                    // then persist that data to file.
                    _clientOperations.SaveNewLocalPassword(enteredPassword, "prompt");
                    configSettings.Password365 = enteredPassword;
                    clientMigrationDataInMemory.SaveDataToFile();

                    ClientAppLogging.Log("UserDestPassword bgWorker completed saving profile selections", TraceEventType.Verbose, 0);

                    // This runs on the worker thread, so control changes are posted to the UI
                    // thread.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        ValidLoginBox.Visibility = Visibility.Visible;
                        InvalidLoginBox.Visibility = Visibility.Collapsed;
                    }));

                }
                else
                {
                    drs.AddOrUpdate("Reason", invalidLoginMessage);

                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        InvalidLoginBox.Visibility = Visibility.Collapsed;
                        InvalidLoginBox.Visibility = Visibility.Visible;
                        InvalidLogin.Text = Res.InvalidLogin_Password_was_incorrect_or_could_not_be_validated_Please_try_again;
                        CancelButton.Visibility = Visibility.Visible;
                    }));
                }
            }
            catch (Exception)
            {
                // Any exception during validation or saving ends here, with the error box shown so
                // the completion handler treats the attempt as failed.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    InvalidLoginBox.Visibility = Visibility.Collapsed;
                    InvalidLoginBox.Visibility = Visibility.Visible;
                    InvalidLogin.Text = Res.InvalidLogin_The_application_encountered_an_error_Please_contact_support_for_assistance;
                    CancelButton.Visibility = Visibility.Visible;
                }));
            }

            // This synchronous call hides the spinner and asks WPF to re-query command CanExecute
            // state before the worker returns.
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                ActiveSpinner.Visibility = Visibility.Hidden;
                CommandManager.InvalidateRequerySuggested();
            }));
        }

        private void _bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The error box's visibility, set by the updates posted from the worker, decides the
            // outcome: hidden means the password was saved, and only Close is left on screen.
            if (InvalidLoginBox.Visibility != Visibility.Visible)
            {
                ClientAppLogging.Log("UserDestPassword bgWorker completed and dialog will be closed.", TraceEventType.Verbose, 0);

                CloseButton.Visibility = Visibility.Visible;
                SaveButton.Visibility = Visibility.Hidden;
                CancelButton.Visibility = Visibility.Hidden;
                SettingsInstruction.Visibility = Visibility.Collapsed;
                PasswordText.Visibility = Visibility.Collapsed;
                PasswordInput.Visibility = Visibility.Collapsed;
                PasswordInputClear.Visibility = Visibility.Collapsed;
                ShowPassword.Visibility = Visibility.Collapsed;
            }
            else
            {
                // On failure the entry form stays and another attempt is allowed.
                SaveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The two password controls swap visibility and copy the value across on each toggle, so
        /// whichever one is shown holds the current text.
        /// </summary>
        private void ShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            PasswordInput.Visibility = Visibility.Collapsed;
            PasswordInputClear.Visibility = Visibility.Visible;
            PasswordInputClear.Text = PasswordInput.Password;
        }

        private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            PasswordInput.Visibility = Visibility.Visible;
            PasswordInputClear.Visibility = Visibility.Collapsed;
            PasswordInput.Password = PasswordInputClear.Text;
        }

        private void UserNameInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Editing clears the previous error message.
            InvalidLoginBox.Visibility = Visibility.Collapsed;
        }

        private void PasswordInput_GotFocus(object sender, RoutedEventArgs e)
        {
            // Refocusing the password field clears the previous error message.
            InvalidLoginBox.Visibility = Visibility.Collapsed;
        }
    }
}
