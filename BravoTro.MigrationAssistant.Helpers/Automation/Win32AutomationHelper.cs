namespace BravoTro.MigrationAssistant.Helpers.Automation
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Handles top-level windows that UI Automation cannot fill (the Microsoft SSO window) by their
    /// title, through user32.
    /// </summary>
    public static class Win32AutomationHelper
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Brings the window titled dialogName to the front and presses Enter on it. Returns true
        /// when the window has gone afterwards; sb tells what was done.
        /// </summary>
        public static bool SetDialogFocusAndSendKey(string dialogName, out StringBuilder sb)
        {
            sb = new StringBuilder();
            var handle = FindWindow(null, dialogName);
            if (handle == IntPtr.Zero)
            {
                sb.AppendFormat("Window '{0}' not found. ", dialogName);
                return false;
            }

            sb.AppendFormat("Window '{0}' found; focus set: {1}. ", dialogName, SetForegroundWindow(handle));
            SendKeys.SendWait("{ENTER}");
            sb.Append("Enter sent. ");
            Thread.Sleep(1000);

            var stillThere = FindWindow(null, dialogName) != IntPtr.Zero;
            sb.Append(stillThere ? "Window still open." : "Window closed.");
            return !stillThere;
        }
    }
}
