/*
 * Welcome page shown before sign-in. The constructor keeps the client-operations object and asks
 * the app to show and focus the main window. On load, it adds a sign-in-required notification only
 * when no user is signed in, migration has not completed and that notification is not already
 * present. The Let's-go command shows a spinner, disables the button and navigates to the sign-in
 * page through the dispatcher. A menu button opens its context menu below itself, with privacy
 * policy, About and Help items. The About item also resets the organisation-registration retry for
 * a configured number of days.
 */
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using SelleNo;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BravoTro.MigrationAssistant.SelleNo
{
  /// <summary>
  /// Interaction logic for WelcomeScreen.xaml
  /// </summary>
  public partial class WelcomeScreen : System.Windows.Controls.Page
  {
    /// <summary>
    /// Read on page load for sign-in and migration state, and used again by the About menu item.
    /// </summary>
    private BravoTro.MigrationAssistant.ClientFramework.IClientOperations _clientOperations;

    // == INIT ================================================================
    public WelcomeScreen(BravoTro.MigrationAssistant.ClientFramework.IClientOperations clientOperations)
    {
      _clientOperations = clientOperations;
      // A failure while building the UI is logged and swallowed, so the main window is still shown
      // below.
      try
      {
        InitializeComponent();
        PrivacyPolicyMenuItem.Visibility = Visibility.Visible;
        AboutMenuItem.Visibility = Visibility.Visible;
      }
      catch (Exception exc)
      {
        ClientAppLogging.Log("Exception when loading sign in screen", exc, TraceEventType.Error, 2900024);
      }

      ClientAppLogging.Log("ShowAndFocusMainWindow with sign in screen (if migration not complete)", TraceEventType.Verbose, 0);
      (Application.Current as App).ShowAndFocusMainWindow(false);
    }

    // == EVENTS ==============================================================
    private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
      // Checking Notifications first keeps the login-required notice from being added twice when
      // the page loads again.
      if (!_clientOperations.AUserIsCurrentlySignedIntoApp && !_clientOperations.UserMigrationHasCompleted && !App.Notifications.Contains(Common.Properties.Resources.App_LoginRequired))
      {
        App.AddNotification(Common.Properties.Resources.App_LoginRequired, Common.Properties.Resources.App_PleaseSignIn);
      }
      // The spinner starts hidden; only the Let's-go command makes it visible.
      LetsGoSpinner.Visibility = Visibility.Hidden;
      ClientAppLogging.Log("Welcome page loaded", TraceEventType.Verbose, 0);
    }

    // Executed when the user goes to the signin page after reading the welcome screen
    private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      try
      {
        ClientAppLogging.Log("Welcome OK clicked", TraceEventType.Verbose, 0);
        // The UI changes and the navigation run later on the dispatcher, outside this try block.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            LetsGoSpinner.Visibility = Visibility.Visible;
            LetsGoButton.IsEnabled = false;
            LetsGoButton.Opacity = 0.4;

            //## refresh state of command button, used to prevent the clicking of user button until the process is complete
            CommandManager.InvalidateRequerySuggested();
          // The button is disabled and faded before navigating, so it cannot be pressed again
          // while the sign-in page loads.
          App.NavigateTo<SignInScreen>();
        }));

      }

      catch (Exception exc)
      {
        ClientAppLogging.Log("Exception occurred on Welcome OK", exc, TraceEventType.Error, 2900024);
      }
    }

    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
      // The context menu attached to the clicked button is anchored to that button and opened
      // below it.
      Button button = sender as Button;
      button.ContextMenu.IsEnabled = true;
      button.ContextMenu.PlacementTarget = (sender as Button);
      button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
      button.ContextMenu.IsOpen = true;
      button.ContextMenu.Closed += ContextMenu_Closed;
    }

    private void ContextMenu_Closed(object sender, RoutedEventArgs e)
    {
    }

    // == MENU ================================================================
    private void PrivacyPolicyMenuItem_Click(object sender, RoutedEventArgs e)
    {
      //## Navigate to the current Privacy Policy URI - in order to alert to changes in privacy, etc.
      System.Diagnostics.Process.Start("http://www.vendor.example/Privacy-Policy");
    }

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
      App.EndIdleWait = true;

      // The dialog is owned by this page, and the reset call below follows it.
      App.ShowDialog<AboutDialog>(this);

      // Opening About also resets the organisation user registration retry, using the configured
      // day count.
      _clientOperations.ResetRegisterOrganizationUserRetryForNumberOfDays(ApplicationConstants.NUM_DAYS_TO_RESET_ORGKEYREGISTRATION);
    }

    private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
    {
      // Help opens as a dialog owned by this page, like About, but without the retry reset.
      App.ShowDialog<HelpDialog>(this);
    }
  }
}
