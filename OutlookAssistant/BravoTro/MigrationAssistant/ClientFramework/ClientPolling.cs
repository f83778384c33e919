/*
 * Drives the client's periodic work from one auto-resetting System.Timers timer whose every tick,
 * like each PollNow call, runs PollingPass. A lock-guarded flag lets only one pass do work at a
 * time, and passes that overlap are skipped. While the app state is usable, a pass fetches and
 * performs server actions in bounded batches, backs off on failure, periodically re-checks the
 * Outlook version and may start a background email-data capture near the migration date. Otherwise
 * it retries registration with an organization key. Each pass ends by restoring the normal polling
 * interval once a fast-poll window has expired.
 */
using Microsoft.Win32;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.SelleNo.ViewModel;
using BravoTro.MigrationAssistant.WebServiceObjects;
using SelleNo;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public class ClientPolling : IClientPolling
    {
        private object syncRoot = new Object();
        private IClientActions _clientActions;
        private IClientOperations _clientOperations;
        private ISharedOperations _sharedOperations;
        /// <summary>
        /// Counts polling passes that get past the delay check, not wall-clock minutes;
        /// CHECKVERSIONMINUTES is the value it is reset to.
        /// </summary>
        public volatile int checkVersionMinutes = 10;
        /// <summary>
        /// Earliest UTC time for the next organization-key registration attempt; MinValue allows an
        /// attempt on the first eligible pass.
        /// </summary>
        private DateTime nextSigninRetry = DateTime.MinValue;
        /// <summary>
        /// True while a pass owns the work section; only changed under _clientPollingTimerLock.
        /// </summary>
        private volatile bool ClientPollingTimerHandlerActive = false;
        /// <summary>
        /// Current back-off length, which grows from INITIAL_BACKOFF_MINUTES up to
        /// MAX_BACKOFF_MINUTES after failures once the migration is complete.
        /// </summary>
        private int iBackOffMinutes = INITIAL_BACKOFF_MINUTES;
        private const int CHECKVERSIONMINUTES = 10;
        private volatile bool _forceVersionCheck = false;
        /// <summary>
        /// UTC end of the fast-poll window; until then CheckForTimerIntervalChange leaves the
        /// shortened interval alone.
        /// </summary>
        private DateTime _FastPollUntil = DateTime.MinValue;
        /// <summary>
        /// Lets the first pass run actions even if a polling delay is already recorded.
        /// </summary>
        private volatile bool firstPass = true;

        public DateTime _ScheduledMigrationDateTime = DateTime.MinValue;

        public delegate bool GetActionsRequestDelegate(ActionQueue queue);
        public GetActionsRequestDelegate GetActionRequests;

        public ClientPolling(IClientActions clientActions, IClientOperations clientOperations, ISharedOperations sharedOperations)
        {
            // Initializations
            _clientActions = clientActions;
            _clientOperations = clientOperations;
            _sharedOperations = sharedOperations;
        }

        public bool forceVersionCheck
        {
            get { return _forceVersionCheck; }
            set { _forceVersionCheck = value; }
        }

        public DateTime ClientFastPollingUntil { get => _FastPollUntil; set => _FastPollUntil = value; }

        // This method sets the related polling fields
        public void Start()
        {
            try
            {
                var initialPollingInterval = AppSettings.DefaultClientPollingIntervalInMilliseconds;
                InitializeTimer(initialPollingInterval);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Error when attempting to start client polling", ex, TraceEventType.Error, 1000001);
                throw ex;
            }
        }

        /// <summary>
        /// Creates the timer only once, so a repeated Start just re-enables it. The ready report is
        /// sent only when the app state is neither NoOutlookFound nor Undefined.
        /// </summary>
        private void InitializeTimer(double initialPollingInterval)
        {
            if (clientPollingTimer == null)
            {
                ClientAppLogging.Log(string.Format("Start client polling timer with pollingInterval = {0} milliseconds", initialPollingInterval), TraceEventType.Warning);
                clientPollingTimer = new System.Timers.Timer();
                clientPollingTimer.AutoReset = true;
                clientPollingTimer.Interval = initialPollingInterval;
                clientPollingTimer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            }
            clientPollingTimer.Enabled = true;
            clientPollingTimer.Start();
            if (App.state != ApplicationConstants.CYDATIAStates.NoOutlookFound && App.state != ApplicationConstants.CYDATIAStates.Undefined)
            {
                _clientOperations.ReportClientReady();
            }
            clientPollingTimer.Start();
        }

        /// <summary>
        /// Compares the configured interval with the timer's current one and, once UtcNow is past
        /// ClientFastPollingUntil, restarts the timer at the configured value. For example, a 5000
        /// ms fast poll ending at 10:00 reverts on the first pass after 10:00.
        /// </summary>
        public void CheckForTimerIntervalChange()
        {
            if (clientPollingTimer != null)
            {
                var desiredPollingInterval = _clientOperations.ClientPollingInterval;
                if (desiredPollingInterval != clientPollingTimer.Interval)
                {
                    // See if the "fast polling" period has expired
                    var fastPollUntil = ClientFastPollingUntil;
                    if (DateTime.UtcNow > fastPollUntil)
                    {
                        // Set the polling interval back to whatever its supposed to be
                        ClientAppLogging.Log(string.Format("Return client polling interval to {0} milliseconds", desiredPollingInterval), TraceEventType.Verbose);
                        clientPollingTimer.Stop();
                        clientPollingTimer.Interval = desiredPollingInterval;
                        clientPollingTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Uses clientPollingTimer directly, so Start must have run first. The timer is stopped
        /// before the interval changes and restarted afterwards.
        /// </summary>
        public void StartFastPollTimer(double fastPollMilliseconds, DateTime fastPollUntil)
        {
            ClientAppLogging.Log(string.Format("Changing client polling interval to {0} milliseconds", fastPollMilliseconds), TraceEventType.Verbose);
            clientPollingTimer.Stop();
            clientPollingTimer.Interval = fastPollMilliseconds;
            ClientFastPollingUntil = fastPollUntil;
            clientPollingTimer.Start();
        }

        /// <summary>
        /// Test-and-set under the lock. It returns true only to the caller that switched the flag
        /// from false to true, and that caller must later call EndClientPollingTimerActivity.
        /// </summary>
        private bool ReadyToStartANewClientPollingTimerActivity()
        {
            bool returnVal = false;
            lock (_clientPollingTimerLock)
            {
                if (!ClientPollingTimerHandlerActive)
                {
                    ClientPollingTimerHandlerActive = true;
                    returnVal = true;
                }
            }
            return returnVal;
        }


        private void EndClientPollingTimerActivity()
        {
            lock (_clientPollingTimerLock)
            {
                ClientPollingTimerHandlerActive = false;
            }
        }

        // This class handles the main polling functionality of the client application and is responsible for calling the request handler
        public object _clientPollingTimerLock = new object();
        private System.Timers.Timer clientPollingTimer;
        /// <summary>
        /// Makes sure the "no more registration retries" message is logged once per instance.
        /// </summary>
        private bool bLoggedNoMoreOrgKeyRegistrationRetries = false;
        private const int INITIAL_BACKOFF_MINUTES = 6;
        private const int MAX_BACKOFF_MINUTES = 60;
        /// <summary>
        /// Lets the "delayed until" message be logged once when a delay is first seen; it is
        /// cleared whenever a pass runs actions.
        /// </summary>
        private volatile bool loggedDelayAtStartOfNewDelay = false;
        /// <summary>
        /// 0 when no email capture is running and 1 while one is, switched only with
        /// Interlocked.Exchange.
        /// </summary>
        private int emailDataCaptureInProgress = 0;
        /// <summary>
        /// Cached time of the last successful capture; it is loaded from persisted data when still
        /// null.
        /// </summary>
        private DateTime? lastEmailDataCapturedAt = null;

        /// <summary>
        /// Set when a capture reports failure, after which no further capture starts for the life
        /// of this instance.
        /// </summary>
        public bool FailedCaptureOnceInSession = false;

        // Handler for the Timer event
        private void timer_Elapsed(System.Object source, ElapsedEventArgs e)
        {
            PollingPass();
        }

        // Polls for new actions right away and processes those actions as they are found
        public void PollNow()
        {
            // Clears the app's polling delay before running the pass, so the delay check inside
            // PollingPass lets it through unless another pass is in progress.
            ClientAppLogging.Log("Poll Now called because of SCM command from CRM", TraceEventType.Verbose);
            ((App)System.Windows.Application.Current).ResetPollingDelay();
            PollingPass();
        }

        /// <summary>
        /// The keep-awake check and the closing interval check run on every call, even when another
        /// pass holds the work flag.
        /// </summary>
        private void PollingPass()
        {
            var scheduledMigrationTime = _clientOperations.ClientMigrationDataInMemory.MigrationDate;
            KeepPCAwakeAroundMigrationTime(scheduledMigrationTime);
            if (ReadyToStartANewClientPollingTimerActivity())
            {
                try
                {
                    // Send whatever completed action reports have been queued up for transmittal
                    _sharedOperations.SendPendingCompletedActionResults();

                    if (App.state != ApplicationConstants.CYDATIAStates.NoOutlookFound && App.state != ApplicationConstants.CYDATIAStates.Undefined)
                    {
                        var clientStateData = _clientOperations.ClientStateDataInMemory;

                        // Work runs when no delay is recorded, the delay has passed, or this is
                        // the first pass.
                        if (_clientOperations.ClientPollingDelayTill == DateTime.MinValue || DateTime.UtcNow >= _clientOperations.ClientPollingDelayTill || firstPass)
                        {
                            firstPass = false;
                            loggedDelayAtStartOfNewDelay = false;
                            try
                            {
                                // At most five rounds. After each call the thread sleeps 20
                                // seconds, even on the last round, and the loop stops early once
                                // GetAndPerformClientActions reports nothing more.
                                var processActions = 5;
                                while (processActions-- > 0)
                                {
                                    var moreActions = _clientActions.GetAndPerformClientActions();
                                    Thread.Sleep(20000);

                                    if (!moreActions)
                                    {
                                        break;
                                    }
                                }
                                // Reached only when no round threw.
                                iBackOffMinutes = INITIAL_BACKOFF_MINUTES; // We were successful; reset back off to initial
                            }
                            catch (Exception)
                            {
                                // Back off poll rate
                                _clientActions.DelayPollingTill(new DelayPollingData(DateTime.UtcNow.AddMinutes(iBackOffMinutes)));

                                // The delay above uses the current back-off before it grows, and
                                // it grows only after the migration is complete. With the initial
                                // 6 minutes, successive failures delay 6, 12, 24, 48, then 60
                                // minutes each time.
                                if (clientStateData.MigrationCompleted)
                                {
                                    iBackOffMinutes = iBackOffMinutes * 2;
                                    if (iBackOffMinutes > MAX_BACKOFF_MINUTES)
                                        iBackOffMinutes = MAX_BACKOFF_MINUTES;
                                }
                            }

                            // check for manually uninstalled outlook periodically. Check if IameUpdated is not set
                            checkVersionMinutes--;
                            // A check runs when forced, or when the countdown hits zero while the
                            // state is not IameUpdated and the migration date is later than seven
                            // days ago.
                            if (forceVersionCheck || (checkVersionMinutes == 0 && App.state != ApplicationConstants.CYDATIAStates.IameUpdated && App.Instance.RefreshMigrationData.MigrationDate > DateTime.UtcNow.AddDays(-7)))
                            {
                                _clientActions.CheckOutlookVersionUpdatedOrChanged();
                                // Reset when a check runs; a countdown that reached zero
                                // without a check is reset below.
                                checkVersionMinutes = CHECKVERSIONMINUTES;
                                forceVersionCheck = false;
                            }
                            else if (checkVersionMinutes <= 0)
                            {
                                // Resets the countdown so it does not go negative when the
                                // zero-count check was skipped.
                                checkVersionMinutes = CHECKVERSIONMINUTES;
                            }

                            if(!FailedCaptureOnceInSession)
                            {
                                if (IsTimeToCaptureEmailData())
                                {
                                    // Null-conditional because ClientStateDataInMemory may be
                                    // null. A missing or blank profile means there is nothing to
                                    // capture.
                                    if(!string.IsNullOrWhiteSpace(clientStateData?.ProfileToMigrate))
                                    {
                                        // All these shenanigans are to ensure that only one timer activity is performing this expensive
                                        // address gathering operation at any one time
                                        if(Interlocked.Exchange(ref this.emailDataCaptureInProgress, 1) == 0)
                                        {
                                            Task.Factory.StartNew(() =>
                                            {
                                                try
                                                {
                                                    // Runs on a thread-pool task, so the pass and its
                                                    // work flag finish without waiting for the capture.
                                                    if(_clientActions.CaptureEmailDataFromSourceProfile(clientStateData.ProfileToMigrate))
                                                    {
                                                        this.lastEmailDataCapturedAt = DateTime.UtcNow;
                                                        ClientAppLogging.Log("Successfully captured email data", TraceEventType.Information);
                                                    }
                                                    else
                                                    {
                                                        // An exception does not set this flag, so a thrown
                                                        // capture can be tried again on a later pass.
                                                        FailedCaptureOnceInSession = true;
                                                        ClientAppLogging.Log("Failed to captured email data not going to retry until migration unless client is restarted", TraceEventType.Error);
                                                    }

                                                }
                                                catch(Exception ex)
                                                {
                                                    ClientAppLogging.Log(string.Format("Exception while capturing email data due to {0}", ex), TraceEventType.Error);
                                                }
                                                finally
                                                {
                                                    Interlocked.Exchange(ref this.emailDataCaptureInProgress, 0);
                                                }
                                            });
                                        }
                                        else
                                        {
                                            ClientAppLogging.Log("Another thread is already capturing email data so not starting another thread", TraceEventType.Information);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Minute % 60 is 0 only at minute zero, so while the delay lasts the
                            // message repeats at the top of each hour, on every pass that falls in
                            // that minute.
                            if (!loggedDelayAtStartOfNewDelay || ((DateTime.UtcNow.Minute % MAX_BACKOFF_MINUTES) == 0))
                            {
                                ClientAppLogging.Log(string.Format("GetClientActions timer handler is delayed until {0:MM/dd/yyyy HH:mm}.", _clientOperations.ClientPollingDelayTill), TraceEventType.Verbose);
                                loggedDelayAtStartOfNewDelay = true;
                            }
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(InstallationHelper.OrganizationKey))
                        {
                            // Reached only in the NoOutlookFound or Undefined states with an
                            // organization key present.
                            if (_clientOperations.RegisterOrganizationUserShouldRetry())
                            {
                                if (DateTime.UtcNow >= nextSigninRetry)
                                {
                                    DateTime? nextRetry;
                                    if (((App)System.Windows.Application.Current).AttemptRegistrationWithOrganizationKey(out nextRetry))
                                    {
                                        // this is a forced user transition
                                        App.Instance.NavigateToAppropriatePage();
                                    }
                                    else
                                    {
                                        // A failed attempt postpones the next one by 16 minutes,
                                        // whatever nextRetry returned.
                                        nextSigninRetry = DateTime.UtcNow.AddMinutes(16);
                                    }
                                }
                            }
                            else if (!bLoggedNoMoreOrgKeyRegistrationRetries)
                            {
                                ClientAppLogging.Log(string.Format("GetClientActions state is signed out or undefined and orgkey is set; but no more attempts will be made to register."), TraceEventType.Verbose);
                                bLoggedNoMoreOrgKeyRegistrationRetries = true;
                            }
                        }
                        if ((DateTime.UtcNow.Minute % MAX_BACKOFF_MINUTES) == 0)
                        {
                            ClientAppLogging.Log(string.Format("GetClientActions will not poll when state is signed out or undefined."), TraceEventType.Verbose);
                        }

                    }
                }
                catch (Exception exc)
                {
                    ClientAppLogging.Log(string.Format("Exception during ClientPolling"), exc, TraceEventType.Error, 8989898);
                }

                // Releases the work flag after either branch. Exceptions are caught just above, so
                // the flag is not left set.
                EndClientPollingTimerActivity();
            }
            else
            {
                if ((DateTime.UtcNow.Minute % MAX_BACKOFF_MINUTES) == 0)
                {
                    ClientAppLogging.Log(String.Format("GetClientActions will not poll when it is processing another item."), TraceEventType.Verbose);
                }
            }
            CheckForTimerIntervalChange();
        }

        /// <summary>
        /// Returns true when the migration is less than one hour away and the last capture is over
        /// an hour old, or when it is between 1 and 25 hours away and the last capture is over 24
        /// hours old. For example, 10 hours before the migration with a capture 30 hours ago gives
        /// true. A gap of exactly 1 hour, a past migration date or no known capture time gives
        /// false.
        /// </summary>
        private bool IsTimeToCaptureEmailData()
        {
            try
            {
                if (!this.lastEmailDataCapturedAt.HasValue)
                {
                    var emailData = PersistedClientData.GetEmailData();
                    this.lastEmailDataCapturedAt = emailData.EmailDataCapturedAt;
                }

                // Positive hours until the migration date; zero or negative once it has passed.
                var diff = (App.Instance.RefreshMigrationData.MigrationDate - DateTime.UtcNow).TotalHours;

                // Within the last hour capture hourly; within the last day capture daily
                if (((diff > 0 && diff < 1) && this.lastEmailDataCapturedAt?.AddHours(1) < DateTime.UtcNow))
                {
                    return true;
                }
                else if ((diff > 1 && diff < 25) && this.lastEmailDataCapturedAt?.AddHours(24) < DateTime.UtcNow)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception in IsItTimeToExport {0}", ex), TraceEventType.Error);
            }

            return false;
        }

        /// <summary>
        /// This method handles the keeping the computer awake while a migration is in process or when the migration is scheduled
        /// </summary>
        /// <param name="scheduledMigrationTime"></param>
        public void KeepPCAwakeAroundMigrationTime(DateTime scheduledMigrationTime)
        {
            // The display stays awake from InsomniaLeadHours before to InsomniaPostHours after a
            // scheduled migration, or whenever an activity is in progress. A MinValue date means
            // nothing is scheduled.
            if (((scheduledMigrationTime != DateTime.MinValue) &&
                (DateTime.UtcNow > scheduledMigrationTime.AddHours(-AppSettings.InsomniaLeadHours)) &&
                (DateTime.UtcNow < scheduledMigrationTime.AddHours(AppSettings.InsomniaPostHours))
                ) || _clientOperations.IsActivityInProgress())
            {
                BravoTro.MigrationAssistant.Helpers.PresentationMode.KeepDisplayAwake();
            }
        }
    }
}
