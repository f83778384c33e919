/*
 * A WPF dialog where the user picks a profile and a data store, then saves the choice in the
 * background. It works on the shared App.ProfileSelection object, so indices, lists and load times
 * carry over between dialog instances. On load it reuses profiles loaded in the last five minutes,
 * or loads them on a worker, and fills the profile box through LoadSelectors. Selecting a profile
 * fills the store box, reusing cached stores or loading them on the UI thread, and selecting a
 * store records its index. The failure and success text blocks hold the status, and a visible
 * failure keeps a finished save from closing the dialog.
 */
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using SelleNo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonResources = BravoTro.MigrationAssistant.Common.Properties.Resources;

namespace BravoTro.MigrationAssistant.SelleNo
{
    /// <summary>
    /// Interaction logic for UserSettingsDialog.xaml
    /// </summary>
    public partial class UserSettingsDialog : Window
    {
        /// <summary>
        /// Used only after a successful save, to report that the first-time setup error is fixed
        /// while the app state is NotReady.
        /// </summary>
        private IClientActions _clientActions;
        /// <summary>
        /// Runs SaveMigrationSettings off the UI thread; Save_Executed checks IsBusy because
        /// RunWorkerAsync throws InvalidOperationException if the worker is still running.
        /// </summary>
        private BackgroundWorker _bgWorker;
        /// <summary>
        /// Loads profiles and stores off the UI thread; the configuration settings, or null, go in
        /// as the worker argument.
        /// </summary>
        private BackgroundWorker _bgWorkerLoadProfiles;

        #region Constructor
        /// <summary>
        /// Both workers are wired once per dialog; their RunWorkerCompleted handlers are raised
        /// through the synchronization context captured by RunWorkerAsync, here the UI thread, so
        /// they may touch controls directly.
        /// </summary>
        public UserSettingsDialog(IClientActions clientActions)
        {
            _clientActions = clientActions;
            InitializeComponent();
            // The dialog edits the app-wide selection object rather than a copy, so a saved or
            // partly changed index is seen by later dialogs.
            profileSelection = App.ProfileSelection;
            _bgWorker = new BackgroundWorker();
            _bgWorker.DoWork += new DoWorkEventHandler(bgWorker_SaveSettings);
            _bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorker_RunWorkerCompleted);

            _bgWorkerLoadProfiles = new BackgroundWorker();
            _bgWorkerLoadProfiles.DoWork += new DoWorkEventHandler(_bgWorkerLoadProfiles_DoWork);
            _bgWorkerLoadProfiles.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorkerLoadProfiles_RunWorkerCompleted);
        }
        #endregion Constructor

        #region Events

        private void Window_GotFocus(object sender, RoutedEventArgs e)
        {
            ClientAppLogging.Log("UserSettingsDialog GotFocus event", TraceEventType.Verbose);
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            ClientAppLogging.Log("UserSettingsDialog Activated event", TraceEventType.Verbose);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            ClientAppLogging.Log("UserSettingsDialog ContentRendered event", TraceEventType.Verbose);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ClientAppLogging.Log("UserSettingsDialog Loaded event", TraceEventType.Verbose);
            // Copies the main window's actual size, then centers on it. Example: main Left 100 and
            // Width 800 with a dialog ActualWidth of 600 gives Left = 100 + (800 - 600) / 2 = 200.
            var rm = App.Current.MainWindow;
            Width = rm.ActualWidth;
            Height = rm.ActualHeight;
            Left = rm.Left + ((rm.Width - this.ActualWidth) / 2);
            Top = rm.Top + ((rm.Height - this.ActualHeight) / 2);
            try
            {
                // Starts in the loading state: spinner shown, instructions and both status lines
                // hidden, and Save disabled until a profile and store are chosen.
                LoadingProfilesSpinner.Visibility = Visibility.Visible;
                SettingsInstruction.Visibility = Visibility.Collapsed;
                failure.Visibility = Visibility.Hidden;
                success.Visibility = Visibility.Hidden;
                SaveButton.IsEnabled = false;
            }
            catch (System.Exception ex)
            {
                ClientAppLogging.Log("Exception when loading user configurationsSettings screen", ex, TraceEventType.Error, 2600001);
                failure.Text = CommonResources.UserSettings_FailureGeneric;
                failure.Visibility = Visibility.Visible;
                success.Visibility = Visibility.Collapsed;
                LoadingProfilesSpinner.Visibility = Visibility.Collapsed;
                SettingsInstruction.Visibility = Visibility.Visible;
                CancelButton.IsEnabled = true;
            }

            // Reloads when profiles were never loaded or the last load is more than five minutes
            // old; a load 4 minutes ago reuses the cache, 6 minutes ago reloads. The time is
            // compared with UtcNow, so it must be stored in UTC.
            if (!profileSelection.profilesLoaded || (profileSelection.profilesLoadedDateTime < DateTime.UtcNow.AddMinutes(-5)))
            {
                // config stays null when there is no migration data or no configuration settings;
                // DoWork casts the argument back to ConfigurationSettings.
                var migrationData = ((App)Application.Current).RefreshMigrationData;
                ConfigurationSettings config = null;
                if (migrationData != null && migrationData.MigrationSettings.ConfigurationSettings != null)
                {
                    config = migrationData.MigrationSettings.ConfigurationSettings;
                }

                // The wait cursor set here is cleared in the load worker's completed handler,
                // whatever the outcome.
                if (!_bgWorkerLoadProfiles.IsBusy)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    _bgWorkerLoadProfiles.RunWorkerAsync(config);
                }
            }
            else
            {
                LoadSelectors();
            }
        }

        /// <summary>
        /// This belongs to each instance of the dialog. Closing
        /// sets it, and the save-completed handler checks it so that DialogResult is not set on a
        /// window that is already closing. WPF throws in that case.
        /// </summary>
        bool dialogClosed = false;
        /// <summary>
        /// Taken from App.ProfileSelection in the constructor; holds the profile and store lists,
        /// the selected indices and the load flags.
        /// </summary>
        private ProfileSelection profileSelection;

        private void DataWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            dialogClosed = true;
        }
        #endregion


        #region Local Functions

        /// <summary>
        /// Binds the profile list and selects the saved profile, which raises
        /// ProfileInput_SelectionChanged to fill the store box; with no saved profile it shows
        /// profileResultText instead, and with no list at all it shows a failure.
        /// </summary>
        private void LoadSelectors()
        {
            ClientAppLogging.Log($"Loading profiles and stores on UserSettings page. Current selectors are {profileSelection.profileSelectedIndex.ToString()} and {profileSelection.storeSelectedIndex.ToString()}.", TraceEventType.Verbose);
            if (profileSelection.profiles != null)
            {
                ProfileInput.ItemsSource = profileSelection.profiles;
                ClientAppLogging.Log($"Loaded {profileSelection.profiles.Count.ToString()} profile choices", TraceEventType.Verbose);
                if (profileSelection.IsProfileSelected)
                {
                    ClientAppLogging.Log($"Attempt to select profile index {profileSelection.profileSelectedIndex}", TraceEventType.Verbose);
                    // Setting SelectedIndex to profileSelectedIndex makes the change handler see a
                    // matching index and, when stores are cached, take its reuse branch instead of
                    // reloading stores.
                    ProfileInput.SelectedIndex = profileSelection.profileSelectedIndex;
                }
                else
                {
                    success.Text = profileSelection.profileResultText;
                    success.Visibility = Visibility.Visible;
                    failure.Visibility = Visibility.Collapsed;

                }

            }
            else
            {
                // Save stays disabled here and only Cancel is enabled, so the user can leave but
                // not save without profiles.
                failure.Visibility = Visibility.Visible;
                success.Visibility = Visibility.Collapsed;

                // Possible to have no profiles
                failure.Text = CommonResources.UserSettings_FailureLoadProfile;
                ClientAppLogging.Log($"Profiles were not available as expected", TraceEventType.Warning);
                CancelButton.IsEnabled = true;
            }
        }


        private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ClientAppLogging.Log("User clicked Save on UserSettings Page", TraceEventType.Verbose);

            string profile = ProfileInput.Text;
            string store = StoreInput.Text;

            // Indices are written straight into the shared selection before the save starts, so
            // they remain changed even if the save fails.
            profileSelection.profileSelectedIndex = ProfileInput.SelectedIndex;

            // The N/A placeholder is saved as -1, meaning no store. Example: an empty store list
            // gets N/A at index 0, and saving records -1 rather than 0.
            if ((string)StoreInput.SelectedValue == CommonResources.Shared_NA)
            {
                profileSelection.storeSelectedIndex = -1;
            }
            else
            {
                profileSelection.storeSelectedIndex = StoreInput.SelectedIndex;
            }
            // Every save clears doNotAttachAdditionalProfiles on the shared selection.
            profileSelection.doNotAttachAdditionalProfiles = false;
            try
            {
                if (!_bgWorker.IsBusy)
                {
                    // Both status lines are collapsed before starting, so the completed handler's
                    // check on failure visibility only sees failures raised during this save.
                    SavingSpinner.Visibility = Visibility.Visible;
                    failure.Visibility = Visibility.Collapsed;
                    success.Visibility = Visibility.Collapsed;
                    SaveButton.IsEnabled = false;
                    _bgWorker.RunWorkerAsync();
                }
                else
                {
                    ClientAppLogging.Log("Save_Executed called while _bgWorker is busy", TraceEventType.Warning);
                    failure.Text = CommonResources.UserSettings_FailureServerBusy;
                    failure.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception occurred on saving user details", ex, TraceEventType.Error, 2600002);
                CancelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs on a pool thread. e.Result is set only on failure, to the error message; an
        /// exception thrown here arrives as e.Error in the completed handler.
        /// </summary>
        private void _bgWorkerLoadProfiles_DoWork(object sender, DoWorkEventArgs e)
        {
            string errorMessage;
            if (!profileSelection.LoadProfilesAndStores((ConfigurationSettings)e.Argument, false, out errorMessage, true))
                e.Result = errorMessage;
        }

        private void _bgWorkerLoadProfiles_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Success needs three things: no exception, no error message and at least one profile;
            // otherwise the user can only cancel.
            Mouse.OverrideCursor = null;
            LoadingProfilesSpinner.Visibility = Visibility.Collapsed;
            SettingsInstruction.Visibility = Visibility.Visible;
            if (e.Error == null && e.Result == null && profileSelection.HasProfiles)
            {
                LoadSelectors();
            }
            else
            {
                ClientAppLogging.Log($"Unable to load profiles in UserSettingsDialog {e.Result}", TraceEventType.Warning);
                failure.Text = CommonResources.UserSettings_FailureUnableToLocateProfile;
                failure.Visibility = Visibility.Visible;
                success.Visibility = Visibility.Collapsed;
                CancelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs off the UI thread, so the success display is posted through the Dispatcher. If
        /// SaveMigrationSettings throws, the post is skipped and the exception reaches the
        /// completed handler as e.Error.
        /// </summary>
        private void bgWorker_SaveSettings(object sender, DoWorkEventArgs e)
        {
            ClientAppLogging.Log($"UserSetting bgWorker calling save profile selections", TraceEventType.Verbose);
            profileSelection.SaveMigrationSettings();
            ClientAppLogging.Log($"UserSetting bgWorker completed saving profile selections", TraceEventType.Verbose);
            Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                success.Visibility = Visibility.Visible;
                failure.Visibility = Visibility.Collapsed;
                SavingSpinner.Visibility = Visibility.Collapsed;
                // Asks WPF to re-evaluate command CanExecute states, such as the Save command
                // bound to Save_Executed.
                CommandManager.InvalidateRequerySuggested();
            }));
        }

        /// <summary>
        /// This runs after the save worker ends, whether or not the save threw. The first-time
        /// setup error is marked as fixed only when the save succeeded.
        /// </summary>
        private void _bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On error, Save and Cancel are re-enabled so the user can retry or leave, and the
            // dialog stays open.
            if (e.Error != null)
            {
                ClientAppLogging.Log($"Exception occurred on saving user settings {e.Error}", TraceEventType.Error);
                failure.Text = CommonResources.UserSettings_FailureGeneric;
                failure.Visibility = Visibility.Visible;
                success.Visibility = Visibility.Collapsed;
                SavingSpinner.Visibility = Visibility.Collapsed;
                SaveButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                return;
            }
            // Only on first-time setup is the client told that the preparing error is resolved.
            if (App.state == ApplicationConstants.CYDATIAStates.NotReady) // for first time
                _clientActions.FixedPreparingError("$Profile selection saved", true, false);
            // The dialog closes only if no failure is showing. Since Save_Executed collapsed the
            // failure line, only a failure raised since then keeps it open.
            if (failure.Visibility != Visibility.Visible)
            {
                ClientAppLogging.Log("UserSettings bgWorker completed and dialog will be closed.", TraceEventType.Verbose);
                try
                {
                    // dialogClosed is set by the Closing handler. Setting DialogResult also throws
                    // InvalidOperationException when the window was not shown with ShowDialog; the
                    // catch logs that and leaves the dialog as it is.
                    if (!dialogClosed)
                        DialogResult = true;
                }
                catch (System.Exception)
                {
                    ClientAppLogging.Log("UserSettings bgWorker completed and dialog will be closed.", TraceEventType.Verbose);
                }
            }
        }

        private void ProfileInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or empty value, or an index below zero, counts as no profile: the store box
            // gets a single N/A placeholder and Save is disabled.
            if (String.IsNullOrEmpty((ProfileInput.SelectedValue ?? string.Empty).ToString()) || ProfileInput.SelectedIndex < 0)
            {
                ClientAppLogging.Log("User unselected the profile", TraceEventType.Verbose);
                // This handler already runs on the UI thread, so Dispatcher.Invoke runs the block
                // at once, before the code that follows.
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    failure.Text = CommonResources.UserSettings_FailureSelectProfile;
                    failure.Visibility = Visibility.Visible;
                    success.Visibility = Visibility.Collapsed;
                    StoreInput.ItemsSource = new List<string> { "N/A" };
                    SaveButton.IsEnabled = false;
                }));
            }
            else
            {
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    failure.Visibility = Visibility.Collapsed;
                    success.Visibility = Visibility.Visible;
                    success.Text = "";
                    // A temporary placeholder is shown while stores are reused or loaded; the
                    // branches below replace it unless the profile is the literal N/A.
                    StoreInput.ItemsSource = new List<string> { "Loading ..." };
                }));

                // Cached stores are reused only when the selection matches the saved profile index
                // and a store list exists; LoadSelectors relies on this for the first display.
                if ((ProfileInput.SelectedIndex == profileSelection.profileSelectedIndex) && (profileSelection.stores != null))
                {
                    if (profileSelection.stores.Count == 0)
                    {
                        // An empty list gets the N/A placeholder so the box has one item; this
                        // changes the shared list, and Save later turns that choice into -1.
                        profileSelection.stores.Add(CommonResources.Shared_NA);
                    }

                    StoreInput.ItemsSource = profileSelection.stores;

                    ClientAppLogging.Log($"profile '{ProfileInput.SelectedValue}' selected", TraceEventType.Verbose);
                    // A saved store index of zero or more is used as is; otherwise the first store
                    // becomes the default. Example: stores A and B with index -1 give index 0 and
                    // select A.
                    if (profileSelection.storeSelectedIndex >= 0)
                    {
                        StoreInput.SelectedIndex = profileSelection.storeSelectedIndex;
                        ClientAppLogging.Log($"store '{StoreInput.SelectedValue}' selected from saved value", TraceEventType.Verbose);
                    }
                    else if (profileSelection.stores.Count == 1)
                    {
                        profileSelection.storeSelectedIndex = 0;
                        StoreInput.SelectedIndex = profileSelection.storeSelectedIndex;
                        ClientAppLogging.Log($"select only store '{StoreInput.SelectedValue}' for default", TraceEventType.Verbose);
                    }
                    else if (profileSelection.stores.Count > 1)
                    {
                        profileSelection.storeSelectedIndex = 0;
                        StoreInput.SelectedIndex = profileSelection.storeSelectedIndex;
                        ClientAppLogging.Log($"select first store '{StoreInput.SelectedValue}' for default", TraceEventType.Verbose);
                    }
                    else
                    {
                        profileSelection.storeSelectedIndex = -1;
                        ClientAppLogging.Log($"There are no stores for the selected profile", TraceEventType.Verbose);
                        success.Text = CommonResources.UserSettings_SuccessNoStore;
                        success.Visibility = Visibility.Visible;
                        failure.Visibility = Visibility.Hidden;
                    }

                    SaveButton.IsEnabled = true;
                }
                else
                {
                    // The new index is recorded at once, so a later change event with the same
                    // index takes the reuse branch above.
                    profileSelection.profileSelectedIndex = ProfileInput.SelectedIndex;
                    var profile = profileSelection.profiles[profileSelection.profileSelectedIndex];
                    ClientAppLogging.Log($"profile selection changed to '{profile}'. Will now load stores for this selection.", TraceEventType.Verbose);
                    // The lookup defaults to the app user's name for both addresses and to no
                    // aliases; configuration settings, when present, replace all three.
                    var username = App.RefreshUserStore.BravoTroUserName;
                    var originalEmailAddress = username;
                    var aliases = "";
                    var migrationData = ((App)Application.Current).RefreshMigrationData;
                    if ((migrationData != null) && (migrationData.MigrationSettings != null) && (migrationData.MigrationSettings.ConfigurationSettings != null))
                    {
                        var config = migrationData.MigrationSettings.ConfigurationSettings;
                        username = config.SourceEmailAddress;
                        originalEmailAddress = config.EmailAddress365;
                        aliases = config.Aliases;
                    }
                    int storeCount = 0;
                    // For the literal N/A profile no stores are loaded, and the store box keeps
                    // the loading placeholder.
                    if (profile != "N/A")
                    {
                        string errorMessage;
                        string errorLogMessage;
                        // LoadStores runs synchronously on the UI thread, so the dialog does not
                        // respond until it returns.
                        if (!profileSelection.LoadStores(profile, string.Empty, username, originalEmailAddress, aliases, out errorMessage, out storeCount, out errorLogMessage))
                        {
                            failure.Text = CommonResources.UserSettings_FailureGeneric;
                            failure.Visibility = Visibility.Visible;
                            success.Visibility = Visibility.Collapsed;
                            SaveButton.IsEnabled = false;
                            CancelButton.IsEnabled = true;
                        }
                        else
                        {
                            if (profileSelection.stores.Count == 0)
                            {
                                profileSelection.stores.Add(CommonResources.Shared_NA);
                            }

                            var stores = profileSelection.stores;
                            StoreInput.ItemsSource = stores;

                            // A nonnegative store index left from earlier is reapplied to the new
                            // store list as it stands.
                            if (profileSelection.storeSelectedIndex >= 0)
                            {
                                StoreInput.SelectedIndex = profileSelection.storeSelectedIndex;
                                ClientAppLogging.Log($"store '{StoreInput.SelectedValue}' selected from saved value", TraceEventType.Verbose);
                            }
                            else if (stores.Count > 0)
                            {
                                profileSelection.storeSelectedIndex = 0;
                                StoreInput.SelectedIndex = profileSelection.storeSelectedIndex;
                                ClientAppLogging.Log($"store '{StoreInput.SelectedValue}' selected '{profileSelection.stores[profileSelection.storeSelectedIndex]}' by default", TraceEventType.Verbose);
                            }
                            else
                            {
                                profileSelection.storeSelectedIndex = -1;
                                ClientAppLogging.Log($"There are no stores for the selected profile", TraceEventType.Verbose);
                                success.Text = CommonResources.UserSettings_FailureSelectDataStore;
                                success.Visibility = Visibility.Visible;
                                failure.Visibility = Visibility.Hidden;
                            }
                            SaveButton.IsEnabled = true;
                        }
                    }
                }
            }

            // Both boxes are re-enabled after every change; StoreInput_SelectionChanged may
            // disable the store box again.
            ProfileInput.IsEnabled = true;
            StoreInput.IsEnabled = true;
        }

        private void StoreInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or empty value means no store: the index is cleared to -1 and Save is
            // disabled until a store is chosen.
            if (String.IsNullOrEmpty((StoreInput.SelectedValue ?? string.Empty).ToString()))
            {
                ClientAppLogging.Log("Store unselected", TraceEventType.Verbose);
                profileSelection.storeSelectedIndex = -1;
                failure.Text = CommonResources.UserSettings_SelectTheDataStore;
                failure.Visibility = Visibility.Visible;
                success.Visibility = Visibility.Collapsed;
                SaveButton.IsEnabled = false;
            }
            else
            {
                // Placeholder items such as N/A or the loading text count as a selection here and
                // enable Save.
                profileSelection.storeSelectedIndex = StoreInput.SelectedIndex;
                failure.Visibility = Visibility.Collapsed;
                success.Visibility = Visibility.Visible;
                success.Text = "";
                SaveButton.IsEnabled = true;
                // This indexes profileSelection.stores with the combo box index only when that
                // list is the one bound to StoreInput.
                ClientAppLogging.Log($"store {StoreInput.SelectedValue} selected {(ReferenceEquals(StoreInput.ItemsSource, profileSelection.stores) ? profileSelection.stores[profileSelection.storeSelectedIndex] : string.Empty)}", TraceEventType.Verbose);
            }

            // With zero or one item there is nothing to choose, so the box is disabled. Example: a
            // single store or the lone N/A placeholder locks it until the next profile change
            // re-enables it.
            if (StoreInput.Items.Count <= 1)
            {
                StoreInput.IsEnabled = false;
            }
        }
        #endregion
    }
}
