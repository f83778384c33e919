// Thin replacement of Hardcodet.NotifyIcon.Wpf (its package is not served), written from the tray
// app's calls: the Hardcodet names it uses, handing on to H.NotifyIcon.Wpf's tray icon, which does
// the work (H.NotifyIcon.TaskbarIcon, H.NotifyIcon.Core.NotificationIcon and PopupActivationMode).
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The icon shown in a balloon tip.
    /// </summary>
    public enum BalloonIcon
    {
        None = NotificationIcon.None
    }

    /// <summary>
    /// The mouse events that open the tray popup.
    /// </summary>
    public enum PopupActivationMode
    {
        All = H.NotifyIcon.Core.PopupActivationMode.All
    }

    /// <summary>
    /// The tray icon, with its popup, context menu, commands and events, as H.NotifyIcon's. It is
    /// in the tray from its creation on, also when it is in no window that is shown.
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            ForceCreate(false);
        }

        public new PopupActivationMode PopupActivation
        {
            get { return (PopupActivationMode)base.PopupActivation; }
            set { base.PopupActivation = (H.NotifyIcon.Core.PopupActivationMode)value; }
        }

        /// <summary>
        /// Shows a balloon tip (a notification) next to the tray icon.
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, (NotificationIcon)symbol);
        }
    }
}
