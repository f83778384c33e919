/*
 * Declares a polling contract: start, poll immediately, switch to a fast interval until a given
 * time, and flag a forced version check.
 */
using System;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public interface IClientPolling
    {
        DateTime ClientFastPollingUntil { get; set; }
        bool forceVersionCheck { get; set; }

        void CheckForTimerIntervalChange();
        void KeepPCAwakeAroundMigrationTime(DateTime scheduledMigrationTime);
        void PollNow();
        void Start();
        void StartFastPollTimer(double fastPollMilliseconds, DateTime fastPollUntil);
    }
}
