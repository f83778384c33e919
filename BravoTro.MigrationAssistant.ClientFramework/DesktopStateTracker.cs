/*
 * Keeps three desktop flags (screen saver active, locked, logged on) and dispatches one status
 * audit event with all three whenever any single flag changes. Each setter compares the new value
 * with the stored one, so repeated calls with the same value dispatch nothing. All flags start
 * false, so a first call that sets false is silent.
 */
using GALLANIX.RALDEZO.EventManagement;
using System;
using CYDATIA.Client.Events.Model;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public class DesktopStateTracker : IDesktopStateTracker
    {
        private IEventDispatcher _eventDispatcher;
        private bool _isScreenSaverActive;
        private bool _isLocked;
        private bool _isLoggedOn;

        public DesktopStateTracker(IEventDispatcher eventDispatcher)
        {
            _eventDispatcher = eventDispatcher;
        }

        public void SetScreenSaverState(bool isActive)
        {
            // The field is assigned before the event is built, so the event carries the new value
            // of this flag alongside the current values of the other two.
            if (_isScreenSaverActive != isActive)
            {
                _isScreenSaverActive = isActive;
                FireStatusEvent();
            }
        }

        public void SetLockedState(bool isLocked)
        {
            if (_isLocked != isLocked)
            {
                _isLocked = isLocked;
                FireStatusEvent();
            }
        }

        public void SetLoggedOnState(bool isLoggedOn)
        {
            if (_isLoggedOn != isLoggedOn)
            {
                _isLoggedOn = isLoggedOn;
                FireStatusEvent();
            }
        }

        private void FireStatusEvent()
        {
            // Each event gets a fresh correlation id and a UTC timestamp, and it reads the
            // persisted user token at the moment it is sent.
            var StatusEvent = new CydatiaClientDesktopStatusAuditEvent(PersistedClientData.GetUserData().PCToken)
            {
                CorrelationId = Guid.NewGuid(),
                Environment = AppSettings.Environment,
                EventTime = DateTime.UtcNow,
                MachineName = MachineHelper.UniqueMachineID,
                OutlookVersion = OfficeHelper.LastDeterminedOutlookVersion,
                IsLocked = _isLocked,
                IsScreenSaverActive = _isScreenSaverActive,
                IsLoggedOn = _isLoggedOn
            };

            _eventDispatcher.Dispatch(StatusEvent);
        }
    }
}
