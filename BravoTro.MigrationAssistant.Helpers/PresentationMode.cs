using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Keeps Windows from sleeping or turning the display off while a migration is due or running.
    /// </summary>
    public static class PresentationMode
    {
        [Flags]
        private enum ExecutionState : uint
        {
            SystemRequired = 0x00000001,
            DisplayRequired = 0x00000002,
            Continuous = 0x80000000
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState state);

        /// <summary>
        /// Resets the idle timers once, as if the user had been active.
        /// </summary>
        public static void KeepDisplayAwake()
        {
            SetState(ExecutionState.SystemRequired | ExecutionState.DisplayRequired);
        }

        /// <summary>
        /// Keeps the system and display on, checking every checkSeconds, for as long as stayAwake
        /// says so; then lets them sleep again. Blocks the calling thread meanwhile.
        /// </summary>
        public static void StayAwake(Func<bool> stayAwake, int checkSeconds)
        {
            try
            {
                while (stayAwake())
                {
                    SetState(ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.DisplayRequired);
                    Thread.Sleep(checkSeconds * 1000);
                }
            }
            finally
            {
                SetState(ExecutionState.Continuous);
            }
        }

        private static void SetState(ExecutionState state)
        {
            try
            {
                SetThreadExecutionState(state);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Could not set the execution state", ex, TraceEventType.Verbose);
            }
        }
    }
}
