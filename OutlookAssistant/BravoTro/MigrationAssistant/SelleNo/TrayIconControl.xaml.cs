/*
 * Puts the application's taskbar notification icon on screen and brings the main window forward
 * when the user clicks the icon or the Open handler runs. The constructor builds the TaskbarIcon,
 * places it in TrayIconGrid and sets its image from a static bitmap. TryLoadBitmaps loads that
 * bitmap once under a lock, and ChangeIcon reuses it. Clicks flow through OpenApplicationWindow,
 * which picks Application.MainWindow or else the first open window, then through
 * OpenCYDATIAWindow, which unhides that window and restores, shows and activates the static
 * App.NavWindow. Dispose hides and detaches the icon before releasing it.
 */
using Hardcodet.Wpf.TaskbarNotification;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Windows.Navigation;

namespace BravoTro.MigrationAssistant.SelleNo
{
    public partial class TrayIconControl
    {
        /// <summary>
        /// Lock object for TryLoadBitmaps; it is static because the bitmap it guards is shared by
        /// every instance.
        /// </summary>
        private static readonly object syncRoot = new object();

        public static NavigationWindow NavWindow; // Not used yet will need for main UI

        /// <summary>
        /// Assigned only inside the constructor's retry loop, so it can still be null afterwards if
        /// every attempt fails before the icon is created.
        /// </summary>
        readonly TaskbarIcon TrayIcon;

        /// <summary>
        /// Loaded lazily by TryLoadBitmaps the first time a caller finds it null; being static, one
        /// image serves every TrayIconControl instance.
        /// </summary>
        private static BitmapImage _BravotroSource; // Singleton of bravotro icon

        public TrayIconControl()
        {
            // count is the attempt number. The loop runs while count is below 3, so there are at
            // most two attempts (count 1 and 2). Success forces count to 3 to leave the loop, and
            // each failure waits ten seconds before the next try.
            int count = 1;
            while (count < 3)
            {
                try
                {
                    InitializeComponent();

                    TrayIcon = new TaskbarIcon();
                    TrayIcon.ToolTip = "Outlook Assistant";
                    TrayIcon.TrayLeftMouseDown += TrayIcon_TrayLeftMouseDown;
                    TrayIcon.PopupActivation = PopupActivationMode.All;
                    TrayIcon.Name = "TrayIcon";

                    Grid.SetRow(TrayIcon, 0);
                    Grid.SetColumn(TrayIcon, 0);
                    TrayIconGrid.Children.Add(TrayIcon);

                    // Only the first instance to reach this point triggers the load; later
                    // instances reuse the shared bitmap.
                    if (_BravotroSource == null)
                    {
                        TryLoadBitmaps();
                    }

                    TrayIcon.IconSource = _BravotroSource;
                    ClientAppLogging.Log("Successfully loaded tray icon", System.Diagnostics.TraceEventType.Verbose);
                    // After a successful setup the constructor blocks its calling thread for two
                    // seconds before returning.
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                    count = 3;
                }
                catch (Exception ex)
                {
                    // The message reports which attempt failed, for example "failed 1 time" on the
                    // first.
                    ClientAppLogging.Log(string.Format("Exception occurred when loading tray icon failed {0} time", count), ex, System.Diagnostics.TraceEventType.Error, 2999999);
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                    count++;
                }
            }
        }

        /// <summary>
        /// Builds the shared icon image from the app-icon.ico pack resource inside
        /// BeginInit/EndInit, holding syncRoot so two callers cannot initialise the same object at
        /// once. Any exception is logged rather than thrown, so callers go on to assign whatever
        /// the field then holds.
        /// </summary>
        public static void TryLoadBitmaps()
        {
            lock (syncRoot)
            {
                try
                {
                    // A failure after this assignment leaves _BravotroSource set to a partly
                    // initialised image, so later null checks will not retry the load.
                    _BravotroSource = new BitmapImage();
                    _BravotroSource.BeginInit();
                    _BravotroSource.UriSource =
                        new Uri("pack://application:,,,/Icons/app-icon.ico");
                    _BravotroSource.EndInit();

                    ClientAppLogging.Log("Successfully loaded tray icon bitmaps", System.Diagnostics.TraceEventType.Verbose);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception occurred when loading tray icon bitmaps", ex, System.Diagnostics.TraceEventType.Error, 2999999);
                }
            }
        }

        /// <summary>
        /// Points the tray icon at the shared bitmap, loading it first if needed. The image set is
        /// always that bitmap, and sourcePath feeds only the log messages. Failures are logged at
        /// Verbose level.
        /// </summary>
        public void ChangeIcon(string sourcePath)
        {
            try
            {
                if (_BravotroSource == null)
                {
                    TryLoadBitmaps();
                }

                TrayIcon.IconSource = _BravotroSource;
                ClientAppLogging.Log("Successfully changed icon to " + sourcePath, System.Diagnostics.TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception while changing icon {0} to {1}", ex, sourcePath),
                    System.Diagnostics.TraceEventType.Verbose);
            }
        }

        /// <summary>
        /// Open menu handler; it takes the same path as a left click on the icon but does not close
        /// the popup.
        /// </summary>
        private void TrayOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenApplicationWindow();
        }

        private void TrayAbout_Click(object sender, RoutedEventArgs e)
        {
            // Do nothing yet.
        }

        private void TrayVersion_Click(object sender, RoutedEventArgs e)
        {
            // Get our current version

            var Version = string.Format(Common.Properties.Resources.AboutDialog_version + " {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            displayPopup(Common.Properties.Resources.App_Title, Version);
        }

        /// <summary>
        /// PopupActivation is All, so the left click that opens the window may also open the tray
        /// popup; it is closed here so that only the window appears. The null checks cover a
        /// constructor that never created the icon.
        /// </summary>
        private void TrayIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            OpenApplicationWindow();
            if (TrayIcon != null && TrayIcon.TrayPopupResolved != null)
            {
                TrayIcon.TrayPopupResolved.IsOpen = false;
            }
        }

        /// <summary>
        /// Open the first window managed by the app.
        /// </summary>
        public static void OpenApplicationWindow()
        {
            // MainWindow is preferred; the Windows collection is consulted only when MainWindow is
            // unset.
            Application app = Application.Current;
            if (app != null && app.MainWindow != null)
            {
                // Use app.MainWindow since it will be correct.
                OpenCYDATIAWindow(app.MainWindow);
            }
            else
            {
                try
                {
                    ClientAppLogging.Log("TrayIconControl Application.Current.MainWindow is null.", System.Diagnostics.TraceEventType.Verbose);

                    // If anything in this branch throws, the error is logged and the whole
                    // application is shut down.
                    WindowCollection windows = app.Windows;
                    if (windows == null)
                    {
                        ClientAppLogging.Log("TrayIconControl Application.Current.windows is null.", System.Diagnostics.TraceEventType.Verbose);
                    }
                    else if (windows.Count == 0)
                    {
                        ClientAppLogging.Log("TrayIconControl Application.Current.windows has no windows.", System.Diagnostics.TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log($"TrayIconControl Application.Current.windows has {windows.Count} windows.", System.Diagnostics.TraceEventType.Verbose);

                        Window window = windows[0];
                        ClientAppLogging.Log($"TrayIconControl Opening first window '{window.Name}'.", System.Diagnostics.TraceEventType.Verbose);
                        OpenCYDATIAWindow(window);
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception in TrayIconControl trying to run WPF app.", ex, System.Diagnostics.TraceEventType.Error, 7575757);
                    app.Shutdown();
                }
            }
        }

        /// <summary>
        /// Acts only when the given window is hidden or not active. It makes that window visible,
        /// then restores the shared App.NavWindow rather than the given window. If NavWindow is
        /// null, it logs and stops after the unhide. A window that is already visible and active is
        /// left untouched.
        /// </summary>
        private static void OpenCYDATIAWindow(Window window)
        {
            if (!window.IsVisible || !window.IsActive)
            {
                ClientAppLogging.Log("TrayIconControl Unhiding CYDATIA Window.", System.Diagnostics.TraceEventType.Verbose);
                window.Visibility = Visibility.Visible;
                NavigationWindow navWindow = global::SelleNo.App.NavWindow;
                if (navWindow == null)
                {
                    ClientAppLogging.Log("TrayIconControl.OpenApplicationWindow Window is null", System.Diagnostics.TraceEventType.Error, 7575757);
                    return;
                }

                // The window is restored and shown first, and the taskbar button is added
                // afterwards.
                ShowNormalWindow(navWindow);
                ShowInTaskBar(navWindow);
            }
            else
            {
                ClientAppLogging.Log("TrayIconControl finds CYDATIA Window is already visible.", System.Diagnostics.TraceEventType.Verbose);
            }
        }

        /// <summary>
        /// A null window is ignored and errors are only logged, so a failure here never stops the
        /// open sequence.
        /// </summary>
        private static void ShowInTaskBar(NavigationWindow w)
        {
            if (w != null)
            {
                try
                {
                    w.ShowInTaskbar = true;
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception in TrayIconControl.ShowInTaskbar", ex, System.Diagnostics.TraceEventType.Error, 7575757);
                }
            }
        }

        private static void ShowNormalWindow(NavigationWindow navWindow)
        {
            if (navWindow != null)
            {
                try
                {
                    // A minimised or maximised window is restored to normal size before it is
                    // shown.
                    if (navWindow.WindowState != WindowState.Normal)
                    {
                        navWindow.WindowState = WindowState.Normal;
                    }

                    navWindow.Show();
                    navWindow.Activate();
                    navWindow.Focus();
                    // Toggling Topmost on and then off raises the window above others in z-order
                    // without leaving it pinned on top.
                    navWindow.Topmost = true;
                    navWindow.Topmost = false;
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception in TrayIconControl.ShowNormalWindow", ex, System.Diagnostics.TraceEventType.Error, 7575757);
                }
            }
        }

        /// <summary>
        /// Shows a balloon tip with no icon. Any exception, including one from a null TrayIcon, is
        /// swallowed, so callers never see a failure.
        /// </summary>
        public void displayPopup(string Title, string Text)
        {
            try
            {
                TrayIcon.ShowBalloonTip(Title, Text, BalloonIcon.None);
            }
            catch
            {
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Called when we need to close the tray icon.
        /// This prevents ghosting icons.
        /// </summary>
        public void Dispose()
        {
            // Collapsing the icon hides it before its image is cleared and the icon is disposed.
            this.TrayIcon.Visibility = Visibility.Collapsed;
            //static icons cause mysterious NullReferenceException's when disposing at exit, fixes bug 20412
            this.TrayIcon.IconSource = null;
            TrayIcon.Dispose();
        }

        #endregion


        internal void NavigationEnabled(bool p)
        {
        }

    }
}
