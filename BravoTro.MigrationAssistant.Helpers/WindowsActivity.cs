/*
 * Reports user activity from Windows: whether a screen saver is running and how many whole seconds
 * have passed since the last input. hasBeenIdleForLongerThan compares that idle time with a
 * threshold. Between calls it keeps two static fields, shared by all callers, to detect a reading
 * that never changes.
 */
using System;
using System.Runtime.InteropServices;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class WindowsActivity
    {
        /// <summary>
        /// Starts at -2 so that a first reading of zero or more counts as a change and resets the
        /// repeat count.
        /// </summary>
        private static int LastInactivitySeconds = -2;

        const int SPI_GETSCREENSAVERRUNNING = 114;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool SystemParametersInfo(
            int uAction, int uParam, ref bool lpvParam, int flags);

        public static bool IsScreenSaverRunning
        {
            get
            {
                bool isRunning = false;
                // The call's own success result is ignored, so a failed query reads as no screen
                // saver.
                SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref isRunning, 0);
                return isRunning;
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool GetLastInputInfo(out LASTINPUTINFO plii);

        struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public Int32 dwTime;

            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }

        public static int GetUserIdleSeconds()
        {
            LASTINPUTINFO plii = new LASTINPUTINFO();
            plii.cbSize = (int)Marshal.SizeOf(plii);
            // If this parameter is zero, GetLastInputInfo retrieves the elapsed time since the system was restarted.
            plii.dwTime = 0;
            // Both values are millisecond tick counts held in Int32, and the subtraction stays
            // correct across the counter's wrap while the gap is under about 24.8 days; for
            // example, 125000 now and 5000 at last input give 120 seconds, and 1999 ms truncates
            // to 1.
            Int32 currentSystemTime = Environment.TickCount;

            if (GetLastInputInfo(out plii))
            {
                Int32 lastInputTime = plii.dwTime;
                return ((currentSystemTime - lastInputTime) / 1000);
            }
            else
            {
                throw new Exception("GetLastInputInfo failed to return a proper value.");
            }
        }

        private static int RepeatCount = 0;
        public static bool hasBeenIdleForLongerThan(long idleSeconds, int maxRepeat = 15)
        {
            int CurrentInactivitySeconds = GetUserIdleSeconds();
            // Idle time equal to the threshold already counts as idle, and this return leaves the
            // repeat count unchanged.
            if (CurrentInactivitySeconds >= idleSeconds)
            {
                return true;
            }

            if(CurrentInactivitySeconds != LastInactivitySeconds)
            {
                LastInactivitySeconds = CurrentInactivitySeconds;
                RepeatCount = 0;
            }
            else
            {
                // With the default maxRepeat of 15, the 17th identical reading in a row below the
                // threshold throws: the first sets the value and the next 16 raise the count to
                // 16.
                RepeatCount += 1;
                if (RepeatCount > maxRepeat)
                {
                    // GetUserIdleSeconds issue got detected. We only allow it to report the same thing for maxRepeat times, before we throw an exception.
                    throw new Exception(string.Format("{0} reported the same value ({1}) every time for the last {2} times.", "GetUserIdleSeconds", CurrentInactivitySeconds, maxRepeat));
                }
            }

            return false;
        }
    }
}
