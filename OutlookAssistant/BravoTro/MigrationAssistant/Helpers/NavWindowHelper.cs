/*
 * Static helpers that move a WPF NavigationWindow between three states: restored and brought to
 * the front, minimized but kept in the taskbar, or hidden from both screen and taskbar.
 */
using System.Windows;
using System.Windows.Navigation;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class NavWindowHelper
    {
        public static void ShowAndFocusMainWindow(NavigationWindow navWindow)
        {
            navWindow.WindowState = WindowState.Normal;
            navWindow.Show();
            navWindow.Activate();
            navWindow.Focus();

            //Hack to push window to the top
            navWindow.Topmost = true;
            // Switching Topmost on and straight back off raises the window above others without
            // leaving it pinned on top.
            navWindow.Topmost = false;
            navWindow.ShowInTaskbar = true;
        }

        public static void Minimize(NavigationWindow navWindow)
        {
            navWindow.ShowInTaskbar = true;
            navWindow.WindowState = WindowState.Minimized;
        }

        public static void Hide(NavigationWindow navWindow)
        {
            navWindow.WindowState = WindowState.Normal;
            navWindow.Visibility = Visibility.Hidden;
            navWindow.ShowInTaskbar = false;
        }
    }
}
