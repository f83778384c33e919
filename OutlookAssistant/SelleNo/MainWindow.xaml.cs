/*
 * Main navigation window of the client app. On construction it registers itself as App.NavWindow,
 * hooks its close and navigation events, asks App to navigate to the starting page and centers
 * itself on the work area of its current monitor. Closing is cancelled, so the window is only
 * hidden. Reaching a URI containing "MainPage" makes that page present migration progress.
 * IsOnMainPage and GoToMainPage let other code check and switch the current page; both, like the
 * constructor, log exceptions instead of throwing.
 */
using Hardcodet.Wpf.TaskbarNotification;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using SelleNo;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Navigation;
using System.Windows.Media;


namespace SelleNo {
   /// <summary>
   /// Interaction logic for MainWindow.xaml
   /// </summary>
   public partial class MainWindow : NavigationWindow {

      /// <summary>
      /// Injected collaborator, used here only to send an issue report when construction fails.
      /// </summary>
      private IClientOperations _clientOperations;

      /// <summary>
      /// Initializes a new instance of the <see cref="T:SelleNo.MainWindow" /> class.
      /// </summary>
      public MainWindow(IClientOperations clientOperations) {
         this._clientOperations = clientOperations;

         try {
            // Set before InitializeComponent and the first navigation, so App.NavWindow already
            // refers to this window while the following steps run.
            App.NavWindow = this;
            ClientAppLogging.Log("App.NavWindow set during Main window", TraceEventType.Verbose, 2800001);

            InitializeComponent();

            this.Closed += new EventHandler(MainWindow_Closed);
            this.Closing += new CancelEventHandler(MainWindow_Closing);
            // Subscribed before the first navigation is requested below.
            NavigationService.Navigated += new NavigatedEventHandler(NavigationService_Navigated);

            ShowsNavigationUI = false;
            App.Instance.NavigateToAppropriatePage();

            // Called from the window's own thread, Invoke runs the delegate synchronously;
            // MethodInvoker only serves as a parameterless delegate type.
            this.Dispatcher.Invoke(
               new System.Windows.Forms.MethodInvoker(() => {
                  CenterWindowOnScreen();
               }));

         } catch (Exception exc) {
            String issue = "Exception occurred when loading main window";
            String error = String.Format("Outer: {0}", exc);
            // Empty when there is no inner exception, so the log and report then carry only the
            // outer text.
            String inner = exc.InnerException == null ? "" : String.Format(" Inner: {0}", exc.InnerException);
            ClientAppLogging.Log(issue + ": " + error + " " + inner, TraceEventType.Error, 2800001);

            // The exception is not rethrown, so the window may exist in a partly initialized state
            // after a failure.
            _clientOperations.SendNoteOnIssueReport(issue, error + " " + inner);
         }
      }

      private void CenterWindowOnScreen() {
         // These are the window's own width and height in WPF units, subtracted from the work area
         // size to center it.
         double screenWidth = 700;
         double screenHeight = 535;

         var mainWindowSrc = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);

         Screen screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle);
         // Without a presentation source or composition target the factor falls back to 1,
         // treating device pixels as WPF units.
         double dpiWidthFactor = mainWindowSrc?.CompositionTarget != null ? mainWindowSrc.CompositionTarget.TransformFromDevice.M11 : 1;

         System.Drawing.Rectangle cScreen = screen.WorkingArea;
         int realScreenWidth = (int)Math.Floor(cScreen.Width * dpiWidthFactor);
         int realScreenHeight = (int)Math.Floor(cScreen.Height * dpiWidthFactor);
         // TransformFromDevice.M11 converts device pixels to WPF units and is applied to both
         // axes; e.g. at 150% scaling it is about 0.667, so a 1920-pixel-wide work area becomes
         // 1280 units, from which the 700-unit width, already in WPF units, is taken.
         System.Windows.Application.Current.MainWindow.Left = ((realScreenWidth - screenWidth) / 2) + (cScreen.Left * dpiWidthFactor);
         // For example, at 100% scaling a 1080-pixel-high work area starting at 0 gives Top =
         // (1080 - 535) / 2 = 272.5.
         System.Windows.Application.Current.MainWindow.Top = ((realScreenHeight - screenHeight) / 2) + (cScreen.Top * dpiWidthFactor);

         String primaryMessage = screen.Primary ? "Primary" : "";
         ClientAppLogging.Log($"Main window relocated to: ({System.Windows.Application.Current.MainWindow.Left} {System.Windows.Application.Current.MainWindow.Top}) on {primaryMessage} Display {screen.DeviceName} ({realScreenWidth},{realScreenHeight})", TraceEventType.Verbose);
      }

      /// <summary>
      /// Intercept the close operation and hide the window instead.
      /// </summary>
      private void MainWindow_Closing(object sender, CancelEventArgs e) {
         ClientAppLogging.Log("Hiding CYDATIA Window.", TraceEventType.Verbose);

         // Cancelling keeps the window alive so it can be shown again; MainWindow_Closed runs only
         // for a close that is not cancelled.
         e.Cancel = true;
         this.WindowState = System.Windows.WindowState.Normal;   // <-- Avoids a problem where this 'hide' results in CYDATIA fully minimized.
         this.Visibility = System.Windows.Visibility.Hidden;
         this.ShowInTaskbar = false;
      }

      private void MainWindow_Closed(object sender, EventArgs e) {
         ClientAppLogging.Log("MainWindow_Closed().", TraceEventType.Verbose);
      }

      private void NavigationService_Navigated(object sender, NavigationEventArgs e) {
         if (null != e.Uri && false == string.IsNullOrWhiteSpace(e.Uri.OriginalString) &&
             e.Uri.OriginalString.Contains("MainPage")) {
            // The cast assumes the content is a MainPage whenever the URI text contains
            // "MainPage"; any other content type would throw here.
            BravoTro.MigrationAssistant.SelleNo.MainPage mainPage = (BravoTro.MigrationAssistant.SelleNo.MainPage)this.Content;
            mainPage.PresentMigrationProgress();
         }
      }

      internal bool IsOnMainPage() {
         var pTargetPageName = "MainPage";
         var isOnMainPage = false;

         try {
            //Simple condition that determines the current page
            if (null != NavigationService.Content) {
               // Content is checked first, then the Source URI. Both tests use substring matching,
               // so any type name or URI containing "MainPage" counts. Exceptions leave the result
               // false.
               isOnMainPage = NavigationService.Content.GetType().FullName.Contains(pTargetPageName);
               ClientAppLogging.Log($"IsOnMainPage: {isOnMainPage} App is on {NavigationService.Content.GetType().FullName} per NavigationService.Content.", TraceEventType.Verbose);
            } else if (null != Source) {
               isOnMainPage = Source.OriginalString.Contains(pTargetPageName);
               ClientAppLogging.Log($"IsOnMainPage: {isOnMainPage} App is on {Source.OriginalString} per Source.OriginalString.", TraceEventType.Verbose);
            } else {
               ClientAppLogging.Log($"IsOnMainPage cannot be determined.", TraceEventType.Verbose);
            }
         } catch (Exception e) {
            ClientAppLogging.Log("Exception in IsOnMainPage.", e, TraceEventType.Error);
         }

         return isOnMainPage;
      }

      internal void GoToMainPage() {
         try {
            ClientAppLogging.Log("Switch to MainPage to perform action", TraceEventType.Verbose);
            // Failures are only logged, so callers cannot tell whether navigation happened.
            App.NavigateTo<BravoTro.MigrationAssistant.SelleNo.MainPage>();
         } catch (Exception e) {
            ClientAppLogging.Log("Exception in GoToMainPage", e, TraceEventType.Error);
         }
      }

   }
}
