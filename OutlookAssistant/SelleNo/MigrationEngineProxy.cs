/*
 * Runs Outlook profile and migration work in one of three places: the in-process RedemptionEngine,
 * a long-lived MAPI helper process reached over one shared named pipe, or short-lived 2016 creator
 * and migrator processes that each reply on a pipe named after the calling thread. UseMapiHelper,
 * which defaults to the detected Outlook bitness, and an Outlook-2016-June-or-later check choose
 * the route for each call. A helper or process request blocks the caller, which polls a queue that
 * the pipe's receive handler fills, wakes on a shared wait handle, and gives up on a time limit or
 * on five minutes of silence from a process that is gone. Progress, milestone, completion and
 * error notices are re-raised as this proxy's own events, and issue reports are passed on to
 * client operations.
 */
using AsyncPipes;
using GALLANIX.Common.Types;
using GALLANIX.RALDEZO.Common;
using MigrationEngine;
using MigrationEngine.Arguments;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Automation;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Action = System.Action;

namespace SelleNo
{
    public class MigrationEngineProxy : IMigrationEngine, IProgressReporter
    {
        #region private fields

        private IClientOperations _clientOperations;
        private IClientActions _clientActions;
        private IAutomationHelper _automationHelper;
        private ISharedOperations _sharedOperations;
        private IDialogSearchHelper _dialogSearchHelper;
        private System.Globalization.CultureInfo migrationCulture;
        /// <summary>
        /// Static and volatile so the double-checked creation in MAPIHelperPipe publishes one
        /// finished pipe to every thread and every proxy instance.
        /// </summary>
        private static volatile NamedPipeStreamClient _MAPIHelperPipe;
        /// <summary>
        /// Static, so a request on any proxy instance sets it to now, and any message on the shared
        /// pipe moves it forward. SendAndWaitForActionResult compares it with the clock to decide
        /// whether the helper has gone silent.
        /// </summary>
        private static DateTime helperLastMessageReceived;
        /// <summary>
        /// Guards only the one-time creation of the shared pipe, not its use.
        /// </summary>
        private static object syncMAPIHelperPipe = new object();
        /// <summary>
        /// A static lock that guards this instance's helper reply queue and waiter count. All
        /// instances therefore contend on the same lock.
        /// </summary>
        private static object lockHelperResponseQueueChange = new object();
        /// <summary>
        /// Replies from the helper that are waiting to be picked up. The pipe thread adds to it,
        /// and each blocked request removes the entry whose requestMessageId matches its own send.
        /// </summary>
        private volatile List<HelperActionResultData> helperResponseDataQueue = new List<HelperActionResultData>();
        /// <summary>
        /// Set lazily by the MigrationEngine property and used for every in-process call.
        /// </summary>
        private volatile MigrationEngine.RedemptionEngine _migrationEngine;
        /// <summary>
        /// Null means the bitness has not been checked yet. The getter fills it on first read, and
        /// ResetUseMapiHelper fills it again.
        /// </summary>
        private bool? _useMapiHelper;

        /// <summary>
        /// A static lock for the process reply queue and its waiter count. It is kept apart from
        /// the helper lock, so helper and process traffic do not block each other.
        /// </summary>
        private static object lockProcessResponseQueueChange = new object();
        /// <summary>
        /// Number of helper requests still blocked. While it is zero, the receive handler drops
        /// incoming results instead of queuing them.
        /// </summary>
        private volatile int numberOfRequestsWaitingForResponseFromHelper = 0;

        /// <summary>
        /// Number of threads inside WaitForResponseFromProcess. While it is zero, process results
        /// are dropped, and the next wait starts by clearing the queue.
        /// </summary>
        private int numberOfThreadsWaitingForResponseFromProcess = 0;
        /// <summary>
        /// Results from creator and migrator processes. They are matched by the response pipe name
        /// in recipient, not by a message id.
        /// </summary>
        private List<HelperActionResultData> processResponseDataQueue = new List<HelperActionResultData>();
        /// <summary>
        /// Time of the last message from any creator or migrator process, refreshed by
        /// processToApp_MessageReceived and read by the 5-minute liveness test.
        /// </summary>
        DateTime LastMessageReceivedFromProcess;


        #endregion private fields

        #region Constructor
        /// <summary>
        /// Keeps the collaborators that the in-process engine needs. The culture argument is stored
        /// as migrationCulture.
        /// </summary>
        public MigrationEngineProxy(IClientOperations clientOperations,
                                    IClientActions clientActions,
                                    IAutomationHelper automationHelper,
                                    ISharedOperations sharedOperations,
                                    IDialogSearchHelper dialogSearchHelper,
                                    System.Globalization.CultureInfo lcid)
        {
            _clientOperations = clientOperations;
            _clientActions = clientActions;
            _automationHelper = automationHelper;
            _sharedOperations = sharedOperations;
            _dialogSearchHelper = dialogSearchHelper;
            migrationCulture = lcid;

            // The engine's events are re-raised with this proxy as sender. Subscribers attach only
            // to the proxy and get the same events whether work runs in process or arrives over a
            // pipe.
            MigrationEngine.OnUpdate += _migrationEngineProxy_OnUpdate;
            MigrationEngine.OnMilestone += _migrationEngineProxy_OnMilestone;
            MigrationEngine.OnMigrationComplete += _migrationEngineProxy_OnMigrationComplete;
            MigrationEngine.OnError += _migrationEngineProxy_OnError;
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// The pipe is static and created once with double-checked locking, so every proxy instance
        /// shares one connection. Its handler stays bound to the instance that first created it,
        /// and replies meant for other instances never reach their queues.
        /// </summary>
        private NamedPipeStreamClient MAPIHelperPipe
        {
            get
            {
                // The first check runs without the lock, so once the pipe exists, reads cost no
                // locking. The second check inside the lock stops two threads from each creating a
                // pipe.
                if (_MAPIHelperPipe == null)
                    lock (syncMAPIHelperPipe)
                        if (_MAPIHelperPipe == null)
                        {
                            // Every helper request and reply for all proxy instances travels over
                            // this one connection with the fixed helper pipe name.
                            _MAPIHelperPipe = new NamedPipeStreamClient(ApplicationConstants.Pipe.Names.MAPIHelperPipe);
                            // The handler is attached inside the lock in the same step as
                            // creation, so it is never attached twice.
                            _MAPIHelperPipe.MessageReceived += helperToApp_MessageReceived;
                        }
                return _MAPIHelperPipe;
            }
        }

        /// <summary>
        /// Created lazily without a lock. Its events were subscribed in the constructor through
        /// this same getter, so the engine always exists once the proxy is built.
        /// </summary>
        private RedemptionEngine MigrationEngine
        {
            get
            {
                if (_migrationEngine == null)
                    _migrationEngine = new RedemptionEngine(_clientOperations,
                                                            _automationHelper,
                                                            _sharedOperations,
                                                            _dialogSearchHelper,
                                                            App.appCulture);
                return _migrationEngine;
            }
        }

        /// <summary>
        /// Defaults to true when Outlook is 64-bit, because a 32-bit process cannot load 64-bit
        /// MAPI. Many methods also send work to the helper whenever Outlook is a 2016-June-or-later
        /// build, whatever this flag says.
        /// </summary>
        public bool UseMapiHelper
        {
            get
            {
                // The bitness is detected once and cached. Later reads return the cached value
                // until it is set, flipped or reset.
                if (!_useMapiHelper.HasValue)
                {
                    _useMapiHelper = OfficeHelper.Is64BitOutlook();
                }
                return _useMapiHelper.Value;
            }
            set
            {
                // An explicit value overrides detection until it is set again, flipped or replaced
                // by ResetUseMapiHelper.
                _useMapiHelper = value;
                ClientAppLogging.Log($"MigrationEngineProxy Setting UseMapiHelper = {(value ? "yes" : "no")}",
                                     TraceEventType.Information);
            }
        }

        /// <summary>
        /// Inverts the current choice, so the next call goes the other way.
        /// GetOutlookVersionViaRedemption calls this once the in-process engine has answered where
        /// the helper could not.
        /// </summary>
        public void FlipUseMapiHelper()
        {
            // Inverting an unset value leaves it unset, so the getter will detect bitness again.
            _useMapiHelper = !_useMapiHelper;
        }

        /// <summary>
        /// Discards any manual setting or flip and stores the detected bitness again straight away,
        /// without waiting for the next read.
        /// </summary>
        public void ResetUseMapiHelper()
        {
            _useMapiHelper = OfficeHelper.Is64BitOutlook();
        }

        #endregion Properties

        #region Public events that we raise

        /// <summary>
        /// Raised for progress from the in-process engine, from the helper pipe and from creator or
        /// migrator pipes, always with this proxy as sender.
        /// </summary>
        public event EventHandler OnUpdate;

        /// <summary>
        /// Raised for milestones. PerformMigrationScopes also raises it directly on the 2016 route.
        /// </summary>
        public event EventHandler OnMilestone;

        /// <summary>
        /// Raised for engine and helper errors, and for a failed helper migration retry.
        /// Process-side errors arrive as issue reports and do not raise it.
        /// </summary>
        public event EventHandler OnError;

        /// <summary>
        /// Raised when a migration finishes. The 2016 route raises it itself after the migrator
        /// answers.
        /// </summary>
        public event EventHandler OnMigrationComplete;

        /// <summary>
        /// Re-raises the engine's update. With no subscriber, the update is logged as an error and
        /// dropped, not thrown.
        /// </summary>
        private void _migrationEngineProxy_OnUpdate(object sender, EventArgs e)
        {
            // The cast throws InvalidCastException for any other EventArgs type, before the event
            // is raised.
            UpdateArgs data = (UpdateArgs)e;
            if (OnUpdate != null)
            {
                OnUpdate(this, e);
            }
            else
                ClientAppLogging.Log($"No OnUpdate event handler", TraceEventType.Error, 7575757);

        }

        /// <summary>
        /// Logs the milestone text before forwarding, so the log keeps it even when nobody
        /// subscribes.
        /// </summary>
        private void _migrationEngineProxy_OnMilestone(object sender, EventArgs e)
        {
            MilestoneArgs data = (MilestoneArgs)e;
            ClientAppLogging.Log($"MigrationEngineProxy OnMilestone: {data.Message}", TraceEventType.Information);

            if (OnMilestone != null)
            {
                OnMilestone(this, e);
            }
            else
                ClientAppLogging.Log($"No OnMilestone event handler", TraceEventType.Error, 7575757);

        }

        /// <summary>
        /// Logs the outcome as Success or Error before forwarding the same arguments unchanged.
        /// </summary>
        private void _migrationEngineProxy_OnMigrationComplete(object sender, EventArgs e)
        {
            CompletedArgs data = (CompletedArgs)e;
            ClientAppLogging.Log($"MigrationEngineProxy OnMigrationComplete: {(data.Success ? "Success" : "Error")}", TraceEventType.Information);

            if (OnMigrationComplete != null)
            {
                OnMigrationComplete(this, e);
            }
            else
                ClientAppLogging.Log($"No OnMigrationComplete event handler", TraceEventType.Error, 7575757);

        }

        /// <summary>
        /// Logs the friendly message, then forwards the same ErrorArgs.
        /// </summary>
        private void _migrationEngineProxy_OnError(object sender, EventArgs e)
        {
            ErrorArgs data = (ErrorArgs)e;
            ClientAppLogging.Log($"MigrationEngineProxy OnError: {data.FriendlyMessage}", TraceEventType.Information);

            if (OnError != null)
            {
                OnError(this, e);
            }
            else
                ClientAppLogging.Log($"No OnError event handler", TraceEventType.Error, 7575757);
        }

        #endregion Public events that we raise

        #region IMigrationEngine and IProgressReporter Members
        // Every method in RedemptionEngine is mirrored here. 
        // They either complete the operation directly or send a message to MAPIHelper to handle it in a separate process.

        public string GetOutlookVersionViaRedemption()
        {
            // Stays empty unless one of the paths below finds a version.
            string version = string.Empty;
            if (UseMapiHelper)
            {
                try
                {
                    // The bare 90 is read as seconds by SendAndWaitForActionResult.
                    HelperActionResultData actionResult = SendAndWaitForActionResult("GetOutlookVersionViaRedemption","", 90);
                    // A successful helper reply carries the version in strValue1.
                    if (actionResult.success)
                    {
                        return actionResult.strValue1;
                    }
                    else if (actionResult.reason.Contains("CLSID"))
                    {
                        // Only a reason containing "CLSID" leads to the in-process retry. Any
                        // other helper failure skips it and returns an empty string. A null reason
                        // throws here, and the outer catch then returns the OfficeHelper version.
                        ClientAppLogging.Log("See if local 32 bit can load the dll and return and Outlook version.");
                        try
                        {
                            string redemptionVersion = MigrationEngine.GetOutlookVersionViaRedemption();
                            if (!string.IsNullOrEmpty(redemptionVersion))
                            {
                                ClientAppLogging.Log("Redemption (32-bit) was able to load the DLL and return Outlook version, so we'll use that path until we restart.");

                                // The in-process engine has just answered, so later calls in this
                                // process skip the helper until the flag is set or reset again.
                                FlipUseMapiHelper();

                                // A note goes to the service recording both the detected bitness
                                // and the version the in-process path returned, so the mismatch is
                                // on record.
                                _clientOperations.SendNoteOnIssueReport("Outlook bitness confusion",
                                    $"Outlook version determined by OfficeHelper {OfficeHelper.LastDeterminedOutlookVersion} appears to be {(OfficeHelper.Is64BitOutlook() ? "64-bit" : "32-bit")}. Redemption version {redemptionVersion} was determined by main app. Flipping UseMapiHelper to No.");

                                return redemptionVersion;
                            }
                            ClientAppLogging.Log("Redemption also failed to return version");
                        }
                        catch (Exception ex)
                        {
                            // An exception from the in-process retry is only logged. The method
                            // then falls through and returns the empty version.
                            ClientAppLogging.Log("Redemption had exception accessing version", ex, TraceEventType.Information, 0);
                        }
                    }

                    // An empty string is returned when the helper fails without a CLSID error, or
                    // when the in-process retry also fails.
                    return version;
                }
                catch (Exception ex)
                {
                    // A transport failure falls back to the version OfficeHelper last detected,
                    // not to an empty string.
                    ClientAppLogging.Log("Exception attempting to GetOutlookVersionViaRedemption from Helper. Use OfficeHelper version instead.", ex);
                    return OfficeHelper.LastDeterminedOutlookVersion;
                }
            }
            else
            {
                // There is no try on this path, so an exception from the engine reaches the
                // caller.
                string osversion = MigrationEngine.GetOutlookVersionViaRedemption();
                if (!string.IsNullOrEmpty(osversion))
                {
                    ClientAppLogging.Log("Redemption (32-bit) was able to load the DLL and return Outlook version, so we'll use that path until we restart.");
                    return osversion;
                }
            }
            // Reached only on the in-process path when the engine returns null or empty, which
            // gives an empty string.
            return version;
        }

        /// <summary>
        /// allowIgnoringDefaultingBlock: neither the engine nor the helper holds the list back while
        /// a default profile is being set, so there is no block to ignore and the list is the same.
        /// </summary>
        public List<string> GetListOfProfiles(out string defaultProfile, bool skipBravoTroProfiles, bool useProfMan = true, bool allowIgnoringDefaultingBlock = false)
        {
            return GetListOfProfiles(out defaultProfile, skipBravoTroProfiles, useProfMan);
        }

        /// <summary>
        /// Only UseMapiHelper decides the route. Unlike most methods below, a 2016-June-or-later
        /// build alone does not send this call to the helper.
        /// </summary>
        public List<string> GetListOfProfiles(out string defaultProfile,
                                              bool skipBravoTroProfiles = true,
                                              bool useProfMan = true)
        {
            // Example parameter strings: both flags true give "skipBravoTroProfiles;useProfMan",
            // only useProfMan gives "useProfMan", and both false give an empty string.
            if (UseMapiHelper)
            {
                // The helper reads each flag as set when its name is in the parameter string.
                HelperActionResultData actionResult = SendAndWaitForActionResult("GetListOfProfiles",
                                                                                 (skipBravoTroProfiles ? "skipBravoTroProfiles;" : "") + (useProfMan ? "useProfMan" : ""),
                                                                                 90);
                if (actionResult.success)
                {
                    // The helper returns the default profile name in strValue1 and the profile
                    // names in stringList.
                    defaultProfile = actionResult.strValue1;
                    return actionResult.stringList;
                }
                // Unlike most methods here, helper failures are thrown to the caller, not turned
                // into false.
                throw new Exception(actionResult.reason);
            }
            else
            {
                // If the engine throws, the call is repeated once with useProfMan inverted.
                // Example: true fails, so false is tried. An exception from the second call
                // reaches the caller.
                try
                {
                    return MigrationEngine.GetListOfProfiles(out defaultProfile, skipBravoTroProfiles, useProfMan);
                }
                catch
                {
                    return MigrationEngine.GetListOfProfiles(out defaultProfile, skipBravoTroProfiles, !useProfMan);
                }
            }
        }

        /// <summary>
        /// Only the profile name is sent. A failed reply becomes an Exception with the helper's
        /// reason, and send or timeout failures from SendAndWaitForActionResult are not caught here
        /// either.
        /// </summary>
        public List<string> GetAllAccountsInSourceProfile(string sourceProfileName)
        {
            if (UseMapiHelper || OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false))
            {
                HelperActionResultData actionResult = SendAndWaitForActionResult("GetAllAccountsInSourceProfile",
                                                                                 sourceProfileName,
                                                                                 90);
                if (actionResult.success)
                {
                    return actionResult.stringList;
                }
                throw new Exception(actionResult.reason);
            }
            else
            {
                return MigrationEngine.GetAllAccountsInSourceProfile(sourceProfileName);
            }
        }


        public List<string> GetNamesOfStoresAvailableToMigrateOnProfile(string storesForProfileName,
                                                                        out string strDefaultStoreName,
                                                                        out bool isCurrentProfileInOutlook)
        {
            if (UseMapiHelper || OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false))
            {
                // The limit of 1,200 seconds, 20 minutes, is the longest of the profile queries.
                // It is long enough for the 5-minute silence test to end the wait early when the
                // helper process is gone.
                HelperActionResultData actionResult = SendAndWaitForActionResult("GetNamesOfStoresAvailableOnProfile",
                                                                                 storesForProfileName,
                                                                                 1200);

                // Set before the result is checked, because an out parameter must be assigned on
                // every path.
                isCurrentProfileInOutlook = false;
                if (actionResult.success)
                {
                    // A reply without boolValue1 leaves the false set above.
                    if (actionResult.boolValue1.HasValue)
                        isCurrentProfileInOutlook = actionResult.boolValue1.Value;
                    // The default store name comes back in strValue1 and the store names in
                    // stringList.
                    strDefaultStoreName = actionResult.strValue1;
                    return actionResult.stringList;
                }
                throw new Exception(actionResult.reason);
            }
            else
            {
                return MigrationEngine.GetNamesOfStoresAvailableToMigrateOnProfile(storesForProfileName,
                                                                                    out strDefaultStoreName,
                                                                                    out isCurrentProfileInOutlook);
            }
        }

        /// <summary>
        /// Returns false on every failure. Helper failures are logged by the inner catches and
        /// in-process exceptions by the outer one. profileName stays empty unless a path sets it.
        /// </summary>
        public bool GetActiveProfileFromOutlookSession(out string profileName)
        {
            profileName = string.Empty;
            try
            {
                if (UseMapiHelper || OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false))
                {
                    try
                    {
                        HelperActionResultData actionResult = SendAndWaitForActionResult("GetActiveProfileFromOutlookSession",
                                                                                         "",
                                                                                         90);
                        // profileName is taken from strValue1 even when success is false, so a
                        // failed reply can still leave text in it.
                        profileName = actionResult.strValue1;
                        return actionResult.success;
                    }
                    catch (MapiHelperFailedException ex)
                    {
                        ClientAppLogging.Log("Helper exception when attempting to retrieve active profile from outlook session", ex);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Exception attempting to retrieve active profile from outlook session using helper", ex);
                    }
                }
                else
                {
                    return MigrationEngine.GetActiveProfileFromOutlookSession(out profileName);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to retrieve active profile from outlook session", ex);
            }
            return false;
        }

        /// <summary>
        /// asFarBackAsDate is used only on the in-process path. The helper receives just the
        /// profile name.
        /// </summary>
        public bool IsBravoTroInvitationInProfile(string searchProfileName,
                                                 DateTime asFarBackAsDate,
                                                 out string nameOfStoreInvitationWasFoundIn)
        {
            nameOfStoreInvitationWasFoundIn = string.Empty;
            try
            {
                if (UseMapiHelper || OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false))
                {
                    try
                    {
                        HelperActionResultData actionResult = SendAndWaitForActionResult("IsBravoTroInvitationInProfile",
                                                                                         searchProfileName,
                                                                                         90);
                        // The store name is copied from strValue1 whether or not the reply reports
                        // success.
                        nameOfStoreInvitationWasFoundIn = actionResult.strValue1;
                        return actionResult.success;
                    }
                    catch (MapiHelperFailedException ex)
                    {
                        ClientAppLogging.Log("Helper exception when attempting to retrieve invitation", ex);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Exception attempting to retrieve invitation using helper", ex);
                    }
                }
                else
                {
                    return MigrationEngine.IsBravoTroInvitationInProfile(searchProfileName,
                                                                        asFarBackAsDate,
                                                                        out nameOfStoreInvitationWasFoundIn);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to retrieve invitation from outlook session", ex);
            }
            return false;
        }

        /// <summary>
        /// Only a success flag comes back. Any report content is produced by the helper or the
        /// engine, not returned here.
        /// </summary>
        public bool GetEmailConfigurationReport()
        {
            try
            {
                if (UseMapiHelper || OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false))
                {
                    try
                    {
                        HelperActionResultData actionResult = SendAndWaitForActionResult("GetEmailConfigurationReport",
                                                                                         "",
                                                                                         90);
                        return actionResult.success;
                    }
                    catch (MapiHelperFailedException ex)
                    {
                        ClientAppLogging.Log("Helper exception when attempting to retrieve email configuration report",
                                        ex);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Exception attempting to retrieve email configuration report using helper",
                                        ex);
                    }
                }
                else
                {
                    return MigrationEngine.GetEmailConfigurationReport();
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to retrieve email configuration report", ex);
            }
            return false;
        }


        public double CalculateStoreSize(string profile,
                                         string storeName,
                                         out int? rulesCount,
                                         out int? additionalConnectionsCount)
        {
            // Both are assigned before any branch, so the out parameters have a value on every
            // path, including the catches that fall through to 0.0.
            additionalConnectionsCount = null;
            rulesCount = null;
            try
            {
                if (UseMapiHelper || OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false))
                {
                    try
                    {
                        // Names go into the XML without escaping, so a profile or store name
                        // holding < or & produces a malformed document.
                        string parameters = $"<xml><profile>{profile}</profile><store>{storeName}</store></xml>";

                        // The limit is 180 seconds, twice that of the profile queries. It is still
                        // too short for the 5-minute silence test to end the wait, so failures
                        // here come as timeouts.
                        HelperActionResultData actionResult = SendAndWaitForActionResult("CalculateStoreSize",
                                                                                         parameters,
                                                                                         180);
                        // A success reply without doubleValue1 throws here. The catch below logs
                        // it and the method returns 0.0.
                        double storeSize = actionResult.doubleValue1.Value;
                        // Either count may be null in the reply and is passed through unchanged.
                        rulesCount = actionResult.intValue1;
                        additionalConnectionsCount = actionResult.intValue2;
                        return storeSize;
                    }
                    catch (MapiHelperFailedException ex)
                    {
                        ClientAppLogging.Log("Helper exception when attempting to calculate store size", ex);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Exception attempting to calculate store size using helper", ex);
                    }
                }
                else
                {
                    return MigrationEngine.CalculateStoreSize(profile, storeName, out rulesCount, out additionalConnectionsCount);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to calculate store size", ex);
            }
            // Returns 0.0 on any failure, the same as for an empty store.
            return 0.0;
        }

        /// <summary>
        /// This attribute lets the catch blocks below handle corrupted-state exceptions, such as
        /// access violations from native MAPI code, which .NET 4 would otherwise let end the
        /// process.
        /// </summary>
        [HandleProcessCorruptedStateExceptionsAttribute]
        public bool CaptureEmailData(string sourceProfileName,
                                     EmailData emailData,
                                     int taskNumber,
                                     ref string reason,
                                     bool includeAutocompleteItems = true,
                                     bool includeSignatures = true)
        {
            try
            {
                // On the helper route the capture runs in the other process. Nothing is loaded or
                // saved locally here.
                if (UseMapiHelper || OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false))
                {
                    try
                    {
                        // Only the profile name goes to the helper. emailData, taskNumber and the
                        // include flags are used only on the in-process path.
                        HelperActionResultData actionResult = SendAndWaitForActionResult("CaptureEmailData", sourceProfileName, 360);
                        // reason is overwritten with the helper's text even when success is true.
                        reason = actionResult.reason;
                        return actionResult.success;
                    }
                    catch (MapiHelperFailedException ex)
                    {
                        ClientAppLogging.Log("Helper exception when attempting to capture email data", ex);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Exception attempting to capture email data using helper", ex);
                    }
                }
                else
                {
                    // A null emailData is loaded from persisted client data, and it is saved back
                    // only when the capture succeeds.
                    if (emailData == null)
                        emailData = PersistedClientData.GetEmailData();
                    // The given or loaded emailData is handed to the engine, and the same object
                    // is saved below when the capture succeeds.
                    bool success = MigrationEngine.CaptureEmailData(sourceProfileName, emailData,
                                                                taskNumber, ref reason,
                                                                includeAutocompleteItems, includeSignatures);
                    if (success)
                        emailData.SaveDataToFile();
                    return success;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to capture email data", ex);
            }
            return false;
        }

        /// <summary>
        /// There is no try block, so a helper failure or timeout reaches the caller as an
        /// exception, unlike in CaptureEmailData. The limit is 360 seconds.
        /// </summary>
        public bool GetBusinessRules(string sourceProfileName, ref string reason)
        {
            if (UseMapiHelper || OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false))
            {
                HelperActionResultData actionResult = SendAndWaitForActionResult("GetBusinessRules",
                                                                                    sourceProfileName,
                                                                                    360);
                // reason is replaced by the helper's text on every reply, success or not.
                reason = actionResult.reason;
                return actionResult.success;
            }
            else
            {
                return MigrationEngine.GetBusinessRules(sourceProfileName, ref reason);
            }
        }

        /// <summary>
        /// Returns false after logging any failure. ref reason and wasAlreadyDefault keep the
        /// caller's values when the helper call throws.
        /// </summary>
        public bool MakeProfileDefaultByName(string newDefaultProfileName, ref string reason, ref bool wasAlreadyDefault)
        {
            try
            {
                if (UseMapiHelper || OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false))
                {
                    try
                    {
                        HelperActionResultData actionResult = SendAndWaitForActionResult("MakeProfileDefault", newDefaultProfileName, 90);
                        reason = actionResult.reason;
                        // Forced to false before the reply is read, so a reply without boolValue1
                        // reports that the profile was not already the default.
                        wasAlreadyDefault = false;
                        if (actionResult.boolValue1.HasValue)
                            wasAlreadyDefault = actionResult.boolValue1.Value;
                        return actionResult.success;
                    }
                    catch (MapiHelperFailedException ex)
                    {
                        ClientAppLogging.Log("Helper exception when attempting to make profile default", ex);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Exception attempting to make profile default using helper", ex);
                    }
                }
                else
                {
                    return MigrationEngine.MakeProfileDefaultByName(newDefaultProfileName, ref reason, ref wasAlreadyDefault);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to make profile default", ex);
            }
            return false;
        }

        /// <summary>
        /// Tries three routes in order: the 2016 creator process, the helper, and the in-process
        /// engine.
        /// </summary>
        public bool CreateProfile(string newProfileName,
                                  string userName,
                                  string destpw,
                                  string emailAddress,
                                  string server,
                                  string proxy,
                                  string certPrinName,
                                  bool serverIsConnectionPoint,
                                  bool cacheModeOff,
                                  string sourceProfileName,
                                  out string reason,
                                  bool automationIsAlreadyStarted = false)
        {
            // Bitness picks which creator executable is checked for and which one is later
            // started.
            bool is64bit = OfficeHelper.Is64BitOutlook();

            // The 2016 separate-process route comes first and is taken only when the
            // matching-bitness migrator executable is installed. It wins over UseMapiHelper.
            if (OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false)
                && Outlook2016MigratorProcess.isOutlook2016MigratorInstalled(is64bit))
            {
                // Only the name, user name, email address and password reach the creator. server,
                // proxy, certPrinName, serverIsConnectionPoint, sourceProfileName and
                // automationIsAlreadyStarted are not passed on this route.
                return Create2016Profile(is64bit, newProfileName, userName, emailAddress, destpw, cacheModeOff, out reason);
            }

            if (UseMapiHelper)
            {
                // The helper gets no arguments for CreateProfile or RepairProfile, so all the
                // parameters are used only on the in-process path.
                HelperActionResultData actionResult = SendAndWaitForActionResult("CreateProfile",
                                                                                 string.Empty,
                                                                                 720);
                // The limit is 720 seconds, 12 minutes. Longer than 5 minutes, so a dead and
                // silent helper can be detected before the limit runs out.
                reason = actionResult.reason;
                return actionResult.success;
            }
            else
            {
                return MigrationEngine.CreateProfile(newProfileName,
                                                     userName,
                                                     destpw,
                                                     emailAddress,
                                                     server,
                                                     proxy,
                                                     certPrinName,
                                                     serverIsConnectionPoint,
                                                     cacheModeOff,
                                                     sourceProfileName,
                                                     out reason,
                                                     automationIsAlreadyStarted);
            }
        }

        /// <summary>
        /// There is no 2016-process route. Only UseMapiHelper decides between the helper and the
        /// engine, even on 2016-June-or-later builds.
        /// </summary>
        public bool RepairProfileByName(string repairingProfileName,
                                        string userName,
                                        string destpw,
                                        string emailAddress,
                                        string server,
                                        string proxy,
                                        string certPrinName,
                                        bool serverIsConnectionPoint,
                                        bool cacheModeOn,
                                        out string reason,
                                        bool automationIsAlreadyStarted = false,
                                        bool reopenOutlook = true)
        {
            if (UseMapiHelper)
            {
                // The same 720-second limit as CreateProfile.
                HelperActionResultData actionResult = SendAndWaitForActionResult("RepairProfile",
                                                                                 string.Empty,
                                                                                 720);
                reason = actionResult.reason;
                return actionResult.success;
            }
            else
            {
                return MigrationEngine.RepairProfileByName(repairingProfileName,
                                                           userName,
                                                           destpw,
                                                           emailAddress,
                                                           server,
                                                           proxy,
                                                           certPrinName,
                                                           serverIsConnectionPoint,
                                                           cacheModeOn,
                                                           out reason,
                                                           automationIsAlreadyStarted,
                                                           reopenOutlook);
            }

        }


        /// <summary>
        /// Follows the same three-route order as CreateProfile. The 2016 route runs the creator
        /// with its default 180-second limit.
        /// </summary>
        public bool DeleteExistingProfileByName(string deleteProfileName, out string reason)
        {
            bool is64bit = OfficeHelper.Is64BitOutlook();

            if (OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false)
                && Outlook2016MigratorProcess.isOutlook2016MigratorInstalled(is64bit))
            {
                return Delete2016Profile(is64bit, deleteProfileName, out reason);
            }

            if (UseMapiHelper)
            {
                // Only the profile name is sent, with the usual 90-second limit.
                HelperActionResultData actionResult = SendAndWaitForActionResult("DeleteExistingProfile",
                                                                                 deleteProfileName,
                                                                                 90);
                reason = actionResult.reason;
                return actionResult.success;
            }
            else
            {
                return MigrationEngine.DeleteExistingProfileByName(deleteProfileName, out reason);
            }
        }

        /// <summary>
        /// Only UseMapiHelper decides the route. Only destProfileName reaches the helper, and the
        /// source names, store, user name and password are used only in process.
        /// </summary>
        public bool PreMigrationCheck(string destProfileName,
                                      string sourceProfileName,
                                      string storeToMigrate,
                                      string userName,
                                      string destpw,
                                      ref string reason)
        {
            if (UseMapiHelper)
            {
                // The limit is 360 seconds, just over the 5-minute silence threshold.
                HelperActionResultData actionResult = SendAndWaitForActionResult("PreMigrationCheck",
                                                                                 destProfileName,
                                                                                 360);
                reason = actionResult.reason;
                return actionResult.success;
            }
            else
            {
                return MigrationEngine.PreMigrationCheck(destProfileName, sourceProfileName, storeToMigrate, userName, destpw, ref reason);
            }
        }

        /// <summary>
        /// Always runs in process, whatever UseMapiHelper says and whatever the Outlook build.
        /// </summary>
        public DetailedResults MigrationException(DetailedResults detailedResults, Exception ex)
        {
            return MigrationEngine.MigrationException(detailedResults, ex);
        }

        /// <summary>
        /// Always runs in process, like MigrationException.
        /// </summary>
        public DetailedResults NullMigration(DetailedResults detailedResults)
        {
            return MigrationEngine.NullMigration(detailedResults);
        }


        /// <summary>
        /// Tries three routes in order, as CreateProfile does. The 2016 route builds the scope list
        /// and time limit itself and raises the start and completion events here. The helper route
        /// only chooses a time limit and merges the reply. The engine route hands everything to
        /// RedemptionEngine.
        /// </summary>
        public DetailedResults PerformMigrationScopes(DetailedResults detailedResults)
        {
            bool is64bit = OfficeHelper.Is64BitOutlook();

            if (OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false)
                && Outlook2016MigratorProcess.isOutlook2016MigratorInstalled(is64bit))
            {
                // The client data is refreshed into memory before the store settings are read.
                ClientMigrationData clientMigrationData = _clientOperations.RefreshClientMigrationDataInMemory;
                // Missing or empty store settings stop the 2016 route before any event is raised
                // or any process is started.
                if (clientMigrationData.MigrationSettings.ConfigurationSettings.StoreSettings == null
                    || clientMigrationData.MigrationSettings.ConfigurationSettings.StoreSettings.Count < 1)
                {
                    throw new Exception("Migration can not be completed due to a missing configuration setting.");
                }

                // Raised directly without a null check; this throws if nobody has subscribed to
                // OnMilestone.
                OnMilestone(this, new MilestoneArgs()
                {
                    Message = "Migration beginning",
                    Passed = true,
                    BringToFront = false
                });

                // Every value the migrator receives below is read from this one settings object,
                // except the destination password.
                ConfigurationSettings configurationSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;

                string sourceStoreName = string.Empty;

                Queue<string> _scopes = new Queue<string>();
                // Only the first configured store is migrated on this path.
                MigrationStore migrationStore = configurationSettings.StoreSettings[0];

                // Stays false when only setting-type scopes such as Rules, Categories or Signature
                // Settings are chosen. That keeps the 30-minute limit.
                bool deferTheComplete = false;

                // Scopes are queued in this fixed order whatever order the configuration lists
                // them in. The migrator receives them in this order.
                if (migrationStore.Scopes.Count > 0)
                {
                    // Each configuration name maps to one migrator keyword. A configured name that
                    // is not in this list is left out of the request without any message.
                    if (migrationStore.Scopes.Contains("Switch Profile"))
                    {
                        _scopes.Enqueue("SWITCH");
                    }
                    if (migrationStore.Scopes.Contains("Mail"))
                    {
                        _scopes.Enqueue("MAIL");
                        // Only the mailbox-content scopes set this flag, and the flag decides
                        // whether the long timeout applies.
                        deferTheComplete = true;
                    }
                    if (migrationStore.Scopes.Contains("Tasks"))
                    {
                        _scopes.Enqueue("TASKS");
                        deferTheComplete = true;
                    }
                    if (migrationStore.Scopes.Contains("Calendar"))
                    {
                        _scopes.Enqueue("CALENDAR");
                        deferTheComplete = true;
                    }
                    if (migrationStore.Scopes.Contains("Contacts"))
                    {
                        _scopes.Enqueue("CONTACT");
                        deferTheComplete = true;
                    }
                    if (migrationStore.Scopes.Contains("Notes"))
                    {
                        _scopes.Enqueue("NOTE");
                        deferTheComplete = true;
                    }
                    if (migrationStore.Scopes.Contains("Deleted Items"))
                    {
                        _scopes.Enqueue("DELETED");
                        deferTheComplete = true;
                    }
                    if (migrationStore.Scopes.Contains("Sent Items"))
                    {
                        _scopes.Enqueue("SENTITEMS");
                        deferTheComplete = true;
                    }
                    if (migrationStore.Scopes.Contains("Journal Items"))
                    {
                        _scopes.Enqueue("JOURNAL");
                        deferTheComplete = true;
                    }
                    if (migrationStore.Scopes.Contains("Categories"))
                    {
                        _scopes.Enqueue("CATEGORIES");
                    }
                    if (migrationStore.Scopes.Contains("Rules"))
                    {
                        _scopes.Enqueue("RULE");
                    }
                    if (migrationStore.Scopes.Contains("PST Files"))
                    {
                        _scopes.Enqueue("ATTACHPST");
                    }
                    if (migrationStore.Scopes.Contains("Shared Mailboxes"))
                    {
                        _scopes.Enqueue("ATTACHSHARED");
                    }
                    if (migrationStore.Scopes.Contains("AutoComplete Data"))
                    {
                        _scopes.Enqueue("AUTOCOMPLETE");
                    }
                    if (migrationStore.Scopes.Contains("Calendar Options"))
                    {
                        _scopes.Enqueue("CALOPTS");
                    }
                    if (migrationStore.Scopes.Contains("Signature Settings"))
                    {
                        _scopes.Enqueue("SIGNATURE");
                    }
                    if (migrationStore.Scopes.Contains("Junk-Mail Options"))
                    {
                        _scopes.Enqueue("JUNKOPTS");
                    }
                }
                else
                {
                    // With no scopes configured, only rules are migrated.
                    _scopes.Enqueue("RULE");
                }

                // Example: Rules, Mail and Switch Profile, configured in any order, give
                // "SWITCH|MAIL|RULE". No scopes at all give "RULE".
                string scopesSerialized = string.Join("|", _scopes);
                // In seconds: 30*60 = 1800, which is 30 minutes. Content scopes with a real source
                // store raise it to 2*24*60*60 = 172,800 seconds, which is 2 days.
                int migrationTimeout = 30 * 60;
                if (deferTheComplete
                    && !String.IsNullOrEmpty(configurationSettings.SourceStoreName)
                    && configurationSettings.SourceStoreName != "N/A"
                   )
                {
                    migrationTimeout = 2 * 24 * 60 * 60;
                }
           
                // The destination password comes from client operations. The source password comes
                // from the configuration.
                string pw = _clientOperations.PasswordForDestinationProfile();

                // Each flag becomes its keyword or an empty string, joined by a space. Example:
                // with only the rename flag set, this gives " OSTFILERENAME".
                string options = $"{(configurationSettings.AvoidTemporaryMailboxDialog ? "AVOIDTEMPORARYMAILBOXDIALOG" : "")} " +
                                 $"{(configurationSettings.OSTFileRename ? "OSTFILERENAME" : "")}";
                // Blocks until the migrator answers or fails. A failure there throws
                // MapiHelperFailedException out of this method before OnMigrationComplete is
                // raised.
                bool haveResults = Migrate2016(is64bit,
                                               configurationSettings.SourceProfileName,
                                               configurationSettings.SourceStoreName,
                                               configurationSettings.SourcePassword,
                                               configurationSettings.ProfileName,
                                               configurationSettings.EmailAddress365,
                                               configurationSettings.UserName365,
                                               pw,
                                               scopesSerialized,
                                               options,
                                               ref detailedResults,
                                               migrationTimeout);


                // Raised without a null check, so a subscriber must be attached before this path
                // runs.
                OnMigrationComplete(this, new CompletedArgs()
                {
                    BringToFront = true,
                    DetailedResults = detailedResults,
                    Success = haveResults
                });
                // The results returned are whatever Migrate2016 put in place of the caller's
                // object, not a merge.
                return detailedResults;
            }

            if (UseMapiHelper)
            {
                // Read only to choose a time limit here. The helper receives no parameters and
                // does its own reading.
                ClientMigrationData clientMigrationData = _clientOperations.RefreshClientMigrationDataInMemory;

                bool deferTheComplete = false;
                // The null-conditional chain gives null when any part is missing, and null >= 1 is
                // false, so missing settings mean the short timeout.
                if (clientMigrationData?.MigrationSettings?.ConfigurationSettings?.StoreSettings?.Count >= 1)
                {
                    ConfigurationSettings configurationSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;

                    // The long limit needs a real source store. An empty name or "N/A" keeps 30
                    // minutes even when mailbox scopes are chosen.
                    if (!String.IsNullOrEmpty(configurationSettings.SourceStoreName)
                       && configurationSettings.SourceStoreName != "N/A")
                    {

                        MigrationStore migrationStore = configurationSettings.StoreSettings[0];
                        if (migrationStore.Scopes.Count > 0)
                        {
                            // Unlike the 2016 path, "Switch Profile" counts as a long-running
                            // scope here and "Tasks" does not.
                            deferTheComplete = migrationStore.Scopes.Contains("Switch Profile")
                                || migrationStore.Scopes.Contains("Mail")
                                || migrationStore.Scopes.Contains("Calendar")
                                || migrationStore.Scopes.Contains("Contacts")
                                || migrationStore.Scopes.Contains("Notes")
                                || migrationStore.Scopes.Contains("Deleted Items")
                                || migrationStore.Scopes.Contains("Sent Items")
                                || migrationStore.Scopes.Contains("Journal Items");
                        }
                    }
                }
                // Example: Calendar chosen with a real source store gives 172,800 seconds. With
                // SourceStoreName "N/A" it stays at 1,800.
                int migrationTimeout = 30 * 60;
                if (deferTheComplete)
                    migrationTimeout = 2 * 24 * 60 * 60;

                // Only MapiHelperFailedException is caught below. A plain Exception, which
                // SendAndWaitForActionResult throws when the send itself fails, reaches the caller
                // without a retry.
                try
                {
                    // A helper that timed out or died comes back as MapiHelperFailedException, and
                    // the migration is asked of a new helper once more.
                    DetailedResults results = SendAndWaitForActionResult("PerformMigrationScopes", string.Empty, migrationTimeout).detailedResultsDict;
                    foreach (string key in results.Keys)
                    {
                        // Keys returned by the helper overwrite the caller's entries of the same
                        // name. Other existing entries are kept.
                        detailedResults.AddOrUpdate(key, results.value(key));
                    }
                }
                catch (MapiHelperFailedException ex)
                {
                    // The failure is logged and reported to the service before the retry, so both
                    // attempts are on record.
                    string message = string.Format(ex.Message + ". Attempting to restart and try again.");
                    ClientAppLogging.Log(message, TraceEventType.Error, 2900002);

                    IssueReport issueReport = new IssueReport("Restarting Mapi64Helper Migration", false);
                    issueReport.AddIssue(message);
                    _clientOperations.SendIssueReport(issueReport);
                    // The retry gets the same full time limit, so the wait can last about twice as
                    // long. Example: 1,800 seconds per attempt allows about an hour in all.
                    try
                    {
                        DetailedResults results = SendAndWaitForActionResult("PerformMigrationScopes", string.Empty, migrationTimeout).detailedResultsDict;
                        foreach (string key in results.Keys)
                        {
                            detailedResults.AddOrUpdate(key, results.value(key));
                        }
                    }
                    catch (Exception ex2)
                    {
                        // A failed retry becomes a halting OnError event, not an exception. The
                        // method then returns detailedResults without any helper entries.
                        ErrorArgs data = new ErrorArgs
                        {
                            FriendlyMessage = ex2.Message,
                            Error = ex2,
                            Halting = true
                        };
                        ClientAppLogging.Log($"MigrationEngineProxy OnError: {data.FriendlyMessage}", TraceEventType.Information);

                        if (OnError != null)
                        {
                            OnError(this, data);
                        }
                        else
                            ClientAppLogging.Log($"No OnError event handler", TraceEventType.Error, 7575757);
                    }
                }

                // Holds the caller's entries plus any keys the helper added or replaced.
                return detailedResults;
            }
            else
                return MigrationEngine.PerformMigrationScopes(detailedResults);
        }

        /// <summary>
        /// Also sent to the helper on 2016-June-or-later builds, and there is no 2016-process
        /// route. With no try block, helper failures reach the caller. The limit is 360 seconds.
        /// </summary>
        public bool ValidateDestinationProfile(ref string reason)
        {
            if (UseMapiHelper || OfficeHelper.IsOutlookVersionAt2016JuneOrHigher(false))
            {
                HelperActionResultData actionResult = SendAndWaitForActionResult("ValidateDestinationProfile", 
                                                                                string.Empty, 
                                                                                360);
                reason = actionResult.reason;
                return actionResult.success;
            }
            else
            {
                return MigrationEngine.ValidateDestinationProfile(ref reason);
            }
        }

        /// <summary>
        /// Checks the helper that matches Outlook's bitness, not the UseMapiHelper setting.
        /// </summary>
        public bool IsMAPIHelperRunning()
        {
            if (OfficeHelper.Is64BitOutlook())
            {
                return MAPI64HelperProcess.isMAPI64HelperRunning();
            }
            else
            {
                return MAPI32HelperProcess.isMAPI32HelperRunning();
            }
        }

        /// <summary>
        /// Stops the helper by force without first asking it to exit. An empty message is replaced
        /// by a default log text.
        /// </summary>
        public void StopMAPIHelper(string message = "")
        {
            if (string.IsNullOrEmpty(message))
                message = "Stopping the helper process";
            ClientAppLogging.Log(message, TraceEventType.Warning);
            if (OfficeHelper.Is64BitOutlook())
            {
                MAPI64HelperProcess.stopMAPI64Helper();
            }
            else
            {
                MAPI32HelperProcess.stopMAPI32Helper();
            }
        }

        /// <summary>
        /// Ends the child processes this proxy may have started: the helper first, then the 2016
        /// creator and migrator of the detected bitness. It then shuts the application down if a
        /// migration is in progress.
        /// </summary>
        public void StopMigrationEngineActivity()
        {
            // The helper is first asked to exit. It is stopped by force only if it is still
            // running 100 ms later.
            if (IsMAPIHelperRunning())
            {
                // Sent through the proxy held by client actions. SendMessageToMAPIHelper throws if
                // the send fails, and that exception is not caught here.
                _clientActions.MigrationEngineProxy.SendMessageToMAPIHelper("ExitDueToSignout", "User Signout");
                System.Threading.Thread.Sleep(100);
                if (IsMAPIHelperRunning())
                {
                    StopMAPIHelper();
                }
            }
            // Checked again here rather than reused, so the creator and migrator matching the
            // current detection are the ones stopped.
            bool is64BitOutlook = OfficeHelper.Is64BitOutlook();
            if (Outlook2016ProfileCreatorProcess.isOutlook2016ProfileCreatorRunning(is64BitOutlook))
            {
                Outlook2016ProfileCreatorProcess.stopOutlook2016ProfileCreator(is64BitOutlook, false);
            }
            if (Outlook2016MigratorProcess.isOutlook2016MigratorRunning(is64BitOutlook))
            {
                Outlook2016MigratorProcess.stopOutlook2016Migrator(is64BitOutlook, false);
            }
            // Only a run with a migration in progress shuts the application down. The call goes
            // through the UI dispatcher because Shutdown must run on the UI thread.
            if (App.MigrationInProgress)
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Dispatcher.Invoke blocks the calling thread until the UI thread has run this
                    // block.
                    ClientAppLogging.Log($"Stopping this process", TraceEventType.Warning);
                    Application.Current.Shutdown();
                    // Cleared after shutdown is requested, so a later call to this method does not
                    // request shutdown a second time.
                    App.MigrationInProgress = false;
                });
        }

        #endregion IMigrationEngine and IProgressReporter Members

        #region Action results from calls to helper functions

        /// <summary>
        /// Sends one action to the MAPI helper and blocks until a reply carrying the same request
        /// id arrives. A helper that times out or is gone leaves as MapiHelperFailedException, any
        /// other failure as a plain Exception wrapping the cause. maxTimeToWait is in seconds.
        /// </summary>
        private HelperActionResultData SendAndWaitForActionResult(string actionName, string serializedParameters, int maxTimeToWait = 30)
        {
            // The wait handle is shared by every caller. Resetting it here can swallow a signal
            // meant for another thread that is waiting at the same time. That thread still
            // rechecks the queue within 30 seconds.
            ProcessHelper.HelperWaitHandle.Reset();
            // Starting the silence clock now stops a stale timestamp from tripping the 5-minute
            // not-running check on the first pass.
            helperLastMessageReceived = DateTime.UtcNow;

            try
            {
                // The limit counts from here, before the send, so helper start-up inside
                // SendMessageToMAPIHelper uses up part of maxTimeToWait.
                DateTime requestDateTime = DateTime.UtcNow;
                const int checkHelperRunningInterval = 30; // sec

                // Starts the helper if it is not running. A failure here throws a plain Exception,
                // which the last catch wraps as "Request to Helper failed".
                Guid requestMessageId = SendMessageToMAPIHelper(actionName, serializedParameters);

                // The counter is raised after the send, so a very fast reply can arrive while the
                // count is still 0. helperToApp_MessageReceived then drops it, and this request
                // runs until it times out.
                lock (lockHelperResponseQueueChange)
                {
                    numberOfRequestsWaitingForResponseFromHelper++;
                }

                // Each pass waits at most 30 seconds, so the queue is rechecked and the liveness
                // test runs at least that often even when no signal comes.
                while (DateTime.UtcNow < requestDateTime.AddSeconds(maxTimeToWait))
                {
                    // A signal means some reply arrived, not necessarily this one. The handle is
                    // reset so the next pass waits again.
                    if (ProcessHelper.HelperWaitHandle.WaitOne(checkHelperRunningInterval * 1000))
                    {
                        ProcessHelper.HelperWaitHandle.Reset();
                    }

                    // Found it
                    foreach (HelperActionResultData result in helperResponseDataQueue)
                    {
                        // Replies are matched by the id returned from the send, so replies to
                        // other requests are never returned to this caller.
                        if (result.requestMessageId == requestMessageId)
                        {
                            ClientAppLogging.Log(
                                $"Received helper response {DateTime.UtcNow.Subtract(requestDateTime).TotalMilliseconds:0} milliseconds after requested action '{actionName}'. [{result.requestMessageId} {result.action}]",
                                TraceEventType.Verbose);
                            lock (lockHelperResponseQueueChange)
                            {
                                // The method returns right after removing, so enumeration never
                                // continues over the changed list. Continuing would throw
                                // InvalidOperationException.
                                helperResponseDataQueue.Remove(result);
                                // The guard keeps the count from going below zero when a timeout
                                // on another thread has already set it to zero.
                                if (numberOfRequestsWaitingForResponseFromHelper > 0)
                                    numberOfRequestsWaitingForResponseFromHelper--;
                            }
                            return result;
                        }
                        else
                        {
                            ClientAppLogging.Log(
                            $"Skipping a different helper response {DateTime.UtcNow.Subtract(requestDateTime).TotalMilliseconds:0} milliseconds after requested action '{actionName}'. [{result.requestMessageId}, {result.action}]",
                            TraceEventType.Warning);
                            // A reply that matches nobody is discarded only when this is the sole
                            // waiting request. Otherwise it stays in the queue for the request
                            // that owns it.
                            if (numberOfRequestsWaitingForResponseFromHelper == 1)
                            {
                                // Only remove if we are the only one waiting for a response
                                lock (lockHelperResponseQueueChange)
                                {
                                    helperResponseDataQueue.Remove(result);
                                    // The loop is left right after removing, for the same
                                    // enumeration reason. Any remaining replies are examined on
                                    // the next pass.
                                    break;
                                }
                            }
                        }
                    }

                    // The helper counts as failed only when it has been silent for more than 5
                    // minutes and its process is gone. A slow but living helper is left to run
                    // until maxTimeToWait.
                    if (helperLastMessageReceived < DateTime.UtcNow.AddMinutes(-5)
                         && !IsMAPIHelperRunning()
                        )
                    {
                        EventLogHelper.LogRecentAppCrashAndAntivirusEvents("Application", 2);
                        // The silence clock starts at this request, so this is reached only on
                        // requests allowed well over 300 seconds, such as the 360- and 720-second
                        // ones. 90- and 180-second requests end by timeout instead.
                        throw new MapiHelperFailedException("Request to Helper did not get response and helper is not running");
                    }
                }

                // Reached after the last pass. Because a pass may start just before the deadline
                // and wait 30 seconds, the total can exceed maxTimeToWait by up to about that
                // much.
                ClientAppLogging.Log($"Timed out waiting for a specific helper response {DateTime.UtcNow.Subtract(requestDateTime).TotalMilliseconds:0} milliseconds after requested action '{actionName}'. Requests currently waiting: {numberOfRequestsWaitingForResponseFromHelper} Responses queued: {helperResponseDataQueue.Count}]",
                                       TraceEventType.Error);
                lock (lockHelperResponseQueueChange)
                {
                    if (numberOfRequestsWaitingForResponseFromHelper > 0)
                    {
                        // The count is set to zero, not decremented, so any other request still
                        // waiting will have its replies ignored from now on.
                        numberOfRequestsWaitingForResponseFromHelper = 0;
                    }
                    // The helper is stopped on timeout so the next request starts a fresh one.
                    if (IsMAPIHelperRunning())
                    {
                        // The request was likely not received; stop the helper so it is started again.
                        StopMAPIHelper();
                    }
                }
                // Caught by the first catch below and passed on unchanged.
                throw new MapiHelperFailedException("Request to Helper timed out");
            }
            catch (MapiHelperFailedException)
            {
                // Rethrown as it is, so callers can tell a silent or dead helper apart from other
                // failures.
                throw;
            }
            catch (Exception ex)
            {
                // Everything else, send failures included, is wrapped. Callers that catch only
                // MapiHelperFailedException therefore do not see it.
                throw new Exception("Request to Helper failed", ex);
            }
        }

        /// <summary>
        /// Starts the helper first if needed and returns the pipe message id that the reply will
        /// carry. Every failure is logged together with the start-up trace and rethrown.
        /// </summary>
        public Guid SendMessageToMAPIHelper(string action, string data, object result = null)
        {
            // Gathers the start-up trace so that it can go into the error log if the send fails.
            StringBuilder sb = new StringBuilder();
            try
            {
                // The helper is started or confirmed before anything is written to the pipe.
                if (StartMAPIHelper(ref sb))
                {
                    Guid id = MAPIHelperPipe.SendMessage(ApplicationConstants.Pipe.Targets.Client,
                                                            ApplicationConstants.Pipe.Targets.Helper,
                                                            action,
                                                            data,
                                                            result);
                    ClientAppLogging.Log($"Sent request '{action}' to MAPIHelper. MessageID: '{id}'", TraceEventType.Verbose);
                    return id;
                    }
                // Reached when StartMAPIHelper returns false. The catch just below logs it with
                // the trace and throws it again, wrapped.
                throw new Exception("SendMessageToMAPIHelper is unable to start helper.");
            }
            catch (Exception ex)
            {
                StringBuilder exinfo = new StringBuilder("SendMessageToMAPIHelper is unable to send message to helper.");
                exinfo.AppendLine(sb.ToString());
                ClientAppLogging.Log(exinfo.ToString(), ex, TraceEventType.Error, 2400009);
                throw new Exception("SendMessageToMAPIHelper is unable to send message to helper.", ex);
            }
        }

        /// <summary>
        /// Picks the helper whose bitness matches Outlook. Returns false, never throws, and adds
        /// each step to sb for the caller's log.
        /// </summary>
        public bool StartMAPIHelper(ref StringBuilder sb)
        {
            // Each step is added to the caller's builder, which SendMessageToMAPIHelper logs when
            // something fails.
            sb.AppendLine($"Start MAPI Helper if not running");
            try
            {
                // Bitness is read fresh on each call, so the helper started matches the detected
                // Outlook whatever UseMapiHelper currently says.
                if (OfficeHelper.Is64BitOutlook())
                {
                    if (MAPI64HelperProcess.startMAPI64Helper(ref sb, true))
                    {
                        // Reading the property creates the shared pipe and hooks up its handler,
                        // so this check is how the pipe gets set up.
                        if (MAPIHelperPipe != null)
                        {
                            ClientAppLogging.Log("Ready to handle messages from MAPI64Helper", TraceEventType.Verbose);
                            return true;
                        }
                    }
                    // Reached when the start fails or the pipe is missing. The trace gathered so
                    // far is logged with the failure.
                    sb.AppendLine("StartMAPI64Helper failed");
                    ClientAppLogging.Log(sb.ToString(), TraceEventType.Error, 2400009);
                    return false;
                }
                else
                {
                    if (MAPI32HelperProcess.startMAPI32Helper(ref sb, true))
                    {
                        if (MAPIHelperPipe != null)
                        {
                            ClientAppLogging.Log("Ready to handle messages from MAPI32Helper", TraceEventType.Verbose);
                            return true;
                        }
                    }
                    sb.AppendLine("StartMAPI32Helper failed");
                    ClientAppLogging.Log(sb.ToString(), TraceEventType.Error, 2400009);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the trace and become a false result instead of being
                // thrown.
                StringBuilder exinfo = new StringBuilder("Exception in StartMAPIHelper.");
                exinfo.AppendLine(sb.ToString());
                ClientAppLogging.Log(exinfo.ToString(), ex, TraceEventType.Error, 2400009);
                return false;
            }
        }

        /// <summary>
        /// Runs on the pipe's receive thread. Result messages are queued only while some request is
        /// waiting. Progress, milestone, completion and error messages go straight to this proxy's
        /// own events on that same thread.
        /// </summary>
        public void helperToApp_MessageReceived(object sender, MessageEventArgs args)
        {
            // Any message at all, even one that fails to parse, counts as a sign of life for the
            // 5-minute liveness check.
            helperLastMessageReceived = DateTime.UtcNow;
            try
            {
                // A message that is not an ActionMessage throws InvalidCastException here, and the
                // catch logs it like any other parse failure.
                ActionMessage message = (ActionMessage)MessageSerializers.DeserializeMessage(args.Message);
                switch (message.Action)
                {
                    case "HelperActionResultData":
                        HelperActionResultData resultData = message.Data.DeserializeFromBase64<HelperActionResultData>();
                        // Read without the lock. A result that arrives while no request is counted
                        // is dropped and never queued.
                        if (numberOfRequestsWaitingForResponseFromHelper > 0)
                        {
                            lock (lockHelperResponseQueueChange)
                            {
                                // Only the add is locked. The wait handle below wakes the waiting
                                // requests.
                                helperResponseDataQueue.Add(resultData);
                            }
                            ClientAppLogging.Log($"Action result message received from helper - {resultData.action}",
                                             TraceEventType.Verbose);
                        }
                        else
                        {
                            ClientAppLogging.Log($"Ignore {resultData.action} message received from helper when not waiting on a response",
                                             TraceEventType.Verbose);
                        }
                        // The signal is raised even when the result was ignored, so waiters
                        // recheck early and do no harm.
                        ProcessHelper.HelperWaitHandle.Set();
                        break;
                    // Unlike the process handler, no staleness filter applies here, so every
                    // update the helper relays is raised.
                    case "MigrationUpdate":
                        UpdateArgs updateArgs = message.Data.DeserializeFromBase64<UpdateArgs>();
                        ClientAppLogging.Log($"MigrationEngineProxy OnUpdate: {updateArgs.CurrentTask}", TraceEventType.Information);
                        if (OnUpdate != null)
                        {
                            OnUpdate(this, updateArgs);
                        }
                        else
                            ClientAppLogging.Log($"No OnUpdate event handler", TraceEventType.Error, 7575757);
                        break;
                    // Milestones from the helper are logged and raised in the same way as those
                    // from the in-process engine.
                    case "MigrationMilestone":
                        MilestoneArgs milestoneArgs = message.Data.DeserializeFromBase64<MilestoneArgs>();
                        ClientAppLogging.Log($"MigrationEngineProxy OnMilestone: {milestoneArgs.Message}", TraceEventType.Information);

                        if (OnMilestone != null)
                        {
                            OnMilestone(this, milestoneArgs);
                        }
                        else
                            ClientAppLogging.Log($"No OnMilestone event handler", TraceEventType.Error, 7575757);
                        break;
                    // A completion relayed by the helper is raised here. On the helper route
                    // PerformMigrationScopes does not raise one itself.
                    case "MigrationCompleted":
                        CompletedArgs completedArgs = message.Data.DeserializeFromBase64<CompletedArgs>();
                        ClientAppLogging.Log($"MigrationEngineProxy OnMigrationComplete: {(completedArgs.Success ? "Success" : "Error")}", TraceEventType.Information);

                        if (OnMigrationComplete != null)
                        {
                            OnMigrationComplete(this, completedArgs);
                        }
                        else
                            ClientAppLogging.Log($"No OnMigrationComplete event handler", TraceEventType.Error, 7575757);
                        break;
                    // Here MigrationError carries ErrorArgs and raises OnError. The process
                    // handler treats the same action name differently.
                    case "MigrationError":
                        ErrorArgs errorArgs = message.Data.DeserializeFromBase64<ErrorArgs>();
                        ClientAppLogging.Log($"MigrationEngineProxy OnError: {errorArgs.FriendlyMessage}", TraceEventType.Information);

                        if (OnError != null)
                        {
                            OnError(this, errorArgs);
                        }
                        else
                            ClientAppLogging.Log($"No OnError event handler", TraceEventType.Error, 7575757);
                        break;
                    // Unknown actions are only logged at Verbose level and otherwise ignored.
                    default:
                        ClientAppLogging.Log("Unrecognized Message Received from helper - " + message.Action,
                                         TraceEventType.Verbose);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Parse and handler failures are logged and never reach the pipe's receive thread.
                ClientAppLogging.Log("An error occurred while attempting to process an action message in helperToApp_MessageReceived.",
                                ex,
                                TraceEventType.Error,
                                2400001);
            }
            // Stamped again after the handlers return, so time spent in subscribers is not counted
            // as helper silence.
            helperLastMessageReceived = DateTime.UtcNow;
        }

        /// <summary>
        /// Both bitnesses of both the migrator and the profile creator are stopped, so no earlier
        /// run is left to answer on the response pipe.
        /// </summary>
        private static void stopCreatorAndMigratorProcesses()
        {
            // Each call passes one bitness, so the four calls cover 64- and 32-bit copies of both
            // executables.
            Outlook2016MigratorProcess.stopOutlook2016Migrator(true, true);
            Outlook2016MigratorProcess.stopOutlook2016Migrator(false, true);
            Outlook2016ProfileCreatorProcess.stopOutlook2016ProfileCreator(true, true);
            Outlook2016ProfileCreatorProcess.stopOutlook2016ProfileCreator(false, true);
        }

        /// <summary>
        /// Runs one profile-creator action in a fresh process. The process replies on a pipe named
        /// after the calling thread. maxTimeToWait is in seconds, 180 by default.
        /// </summary>
        private HelperActionResultData StartCreatorAndWaitForActionResult(bool is64BitOutlook, string actionName, string parameters, int maxTimeToWait = 180)
        {
            // Clears out every creator and migrator before a new one starts, so only the process
            // about to be started answers this request.
            stopCreatorAndMigratorProcesses();

            Nullable<int> startedProcessId = null;

            try
            {
                // The pipe name ends with the managed thread id, so two threads running at once
                // get separate response pipes. Replies are matched by this name.
                using (NamedPipeStreamServer responseServer = new NamedPipeStreamServer($"{ApplicationConstants.Pipe.Names.CreatorPipe}_{Thread.CurrentThread.ManagedThreadId}"))
                {
                    // The handler is attached before the process starts, so nothing can answer
                    // before someone is listening.
                    responseServer.MessageReceived += processToApp_MessageReceived;
                    // Passed on the command line so the process knows where to reply. Replies are
                    // matched against this name through their recipient field.
                    string responsePipeName = responseServer.PipeName;

                    // Clears any signal left by an earlier request, so the first wait is not cut
                    // short.
                    ProcessHelper.ProcessWaitHandle.Reset();

                    // Rechecks every 45 seconds, longer than the helper's 30-second interval.
                    const int checkProcessRunningInterval = 45; // sec
                    
                    // The command line is the action, then the quoted response pipe name, then the
                    // parameters, which are already quoted one by one.
                    string helperCommandAndArguments = $"{actionName} \"{responsePipeName}\" {parameters}";
                    // The time budget starts before launch, so start-up counts against it unless
                    // it is reset below.
                    DateTime requestDateTime = DateTime.UtcNow;

                    var log = new StringBuilder();
                    // Null means no process started. The start log then becomes the failure
                    // reason.
                    startedProcessId = startOutlook2016ProfileCreator(is64BitOutlook, helperCommandAndArguments, ref log);
                    if (!startedProcessId.HasValue)
                    {
                        // A start failure returns a result with success false and Guid.Empty
                        // instead of throwing.
                        return new HelperActionResultData(actionName, Guid.Empty)
                        {
                            reason = log.ToString(),
                                    success = false
                        };
                    }

                    // When start-up used at least half the time budget, the clock restarts.
                    // Example: a 180-second limit with a 95-second start-up gives 180 more seconds
                    // from now.
                    if (DateTime.UtcNow >= requestDateTime.AddSeconds(maxTimeToWait / 2))
                    {
                        ClientAppLogging.Log(String.Format("Outlook2016ProfileCreator process '{0}' took {1} seconds to start, resetting timer",
                                              startedProcessId,
                                              (DateTime.UtcNow - requestDateTime).TotalSeconds), TraceEventType.Verbose);
                        // Resetting here moves the deadline that WaitForResponseFromProcess reads
                        // through its ref parameter.
                        requestDateTime = DateTime.UtcNow;
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("Outlook2016ProfileCreator process '{0}' took {1} seconds to start",
                                              startedProcessId,
                                              (DateTime.UtcNow - requestDateTime).TotalSeconds), TraceEventType.Verbose);
                    }

                    // Unlike the migrator path, the creator process is not closed after it
                    // answers.
                    return WaitForResponseFromProcess(startedProcessId, "Outlook2016ProfileCreator", actionName, 
                                                      maxTimeToWait, responsePipeName, ref requestDateTime, checkProcessRunningInterval);
                }
            }
            catch (System.IO.IOException ex)
            {
                // I/O errors from the pipe server get their own message. All other failures,
                // including the TimeoutException from the wait, also become
                // MapiHelperFailedException.
                throw new MapiHelperFailedException("Request to Creator failed with IOException", ex);
            }
            catch (Exception ex)
            {
                throw new MapiHelperFailedException("Request to Creator failed", ex);
            }
        }

        /// <summary>
        /// Asks the helper to exit over the pipe, gives it 2 seconds, then stops it by force.
        /// sender names the caller in both log lines.
        /// </summary>
        private void CloseMapiHelperIfRunning(string sender)
        {
            if (IsMAPIHelperRunning())
            {
                // Written straight to the pipe without StartMAPIHelper, because the helper is
                // already known to be running.
                MAPIHelperPipe.SendMessage(ApplicationConstants.Pipe.Targets.Client,
                                           ApplicationConstants.Pipe.Targets.Helper,
                                           "ExitDueToSignout",
                                           null,
                                           null);
                ClientAppLogging.Log($"{sender} sent request to tell MAPIHelper to exit.", TraceEventType.Verbose);
                System.Threading.Thread.Sleep(2000);
                if (IsMAPIHelperRunning())
                {
                    StopMAPIHelper($"Stopping helper to run {sender}");
                }
            }
        }

        /// <summary>
        /// Polls the shared process response queue for a result addressed to responsePipeName.
        /// Liveness is judged by any message from any process, together with this processId still
        /// existing. The waiter count is always released in finally.
        /// </summary>
        private HelperActionResultData WaitForResponseFromProcess(Nullable<int> processId,
                                                                  string processName,
                                                                  string actionName,
                                                                  int maxTimeToWait,
                                                                  string responsePipeName,
                                                                  ref DateTime requestDateTime,
                                                                  int checkProcessRunningInterval)
        {
            try
            {
                // The silence clock starts at this wait, so the 5-minute test counts from here at
                // the earliest.
                this.LastMessageReceivedFromProcess = DateTime.UtcNow;;
                lock (lockProcessResponseQueueChange)
                {
                    // The queue is cleared only when no other thread is waiting, so leftovers from
                    // an earlier run cannot match, and replies for a concurrent waiter are kept.
                    if (numberOfThreadsWaitingForResponseFromProcess == 0)
                    {
                        // Clearing happens under the lock, so no result for a concurrent waiter
                        // can be added in between.
                        processResponseDataQueue.Clear();
                    }
                    else if (numberOfThreadsWaitingForResponseFromProcess > 0)
                    {
                        ClientAppLogging.Log("There is already another thread waiting on a response from a process", TraceEventType.Verbose);
                    }
                    // Raised before the loop, so results that arrive from now on are queued
                    // instead of dropped.
                    numberOfThreadsWaitingForResponseFromProcess++;
                }

                // The deadline is requestDateTime plus maxTimeToWait. requestDateTime is passed by
                // ref but only read here, so a reset made by the caller after a slow start is
                // respected.
                while (DateTime.UtcNow < requestDateTime.AddSeconds(maxTimeToWait))
                {
                    // As with the helper wait, a signal only says some result arrived. The handle
                    // is reset before the queue is scanned.
                    if (ProcessHelper.ProcessWaitHandle.WaitOne(checkProcessRunningInterval * 1000))
                    {
                        ProcessHelper.ProcessWaitHandle.Reset();
                    }

                    // If several queued results match, the last one seen is taken. It is removed
                    // after the loop, so the list is not changed while being enumerated.
                    HelperActionResultData matchingResult = null;
                    // Found it
                    foreach (HelperActionResultData result in processResponseDataQueue)
                    {
                        if (result.recipient == responsePipeName)
                        {
                            ClientAppLogging.Log(
                                $"Received response from process '{processName}' PID {processId} {DateTime.UtcNow.Subtract(requestDateTime).TotalMilliseconds:0} milliseconds after requested action '{actionName}'. [recipient: '{result.recipient}', action: '{result.action}']",
                                TraceEventType.Verbose);
                            matchingResult = result;
                        }
                        else
                        {
                            // Results for other pipe names stay in the queue for their own waiter.
                            ClientAppLogging.Log(
                            $"Skipping a different response {DateTime.UtcNow.Subtract(requestDateTime).TotalMilliseconds:0} milliseconds after requested action '{actionName}'. [recipient: '{result.recipient}', action: '{result.action}']",
                            TraceEventType.Warning);
                        }
                    }
                    if (matchingResult != null)
                    {
                        lock (lockProcessResponseQueueChange)
                        {
                            processResponseDataQueue.Remove(matchingResult);
                        }
                        // The waiter count is lowered in finally, on this path as on every other.
                        return matchingResult;
                    }


                    // A process counts as failed only after 5 minutes of silence and only when its
                    // PID no longer exists. Until then the loop keeps waiting up to the time
                    // limit.
                    if (LastMessageReceivedFromProcess < DateTime.UtcNow.AddMinutes(-5)
                         && ProcessHelper.FindProcessById(processId.Value) == null
                        )
                    {
                        // processId.Value needs a PID. Both callers reach this only after a start
                        // returned one. With the default 180-second limit, the wait ends by
                        // timeout before five minutes of silence can pass.
                        ClientAppLogging.Log($"Waiting for response from  '{processName}' PID {processId} - but it is no longer running",
                                              TraceEventType.Verbose);
                        EventLogHelper.LogRecentAppCrashAndAntivirusEvents("Application", 2);
                        throw new MapiHelperFailedException($"No response from '{processName}' PID {processId} is not running");
                    }
                }

                // Thrown as TimeoutException and passed through the first catch unchanged. Both
                // callers shown wrap it into MapiHelperFailedException.
                throw new TimeoutException(
                    $"Timed out waiting for a specific response from process '{processName}' PID {processId} {DateTime.UtcNow.Subtract(requestDateTime).TotalMilliseconds:0} milliseconds after requested action '{actionName}'. Responses queued: {processResponseDataQueue.Count}]"
                );
            }
            catch (System.TimeoutException timeoutException)
            {
                throw timeoutException;
            }
            catch (MapiHelperFailedException helperFailedException)
            {
                throw helperFailedException;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped with the process name, PID and action, and keeps
                // the cause as the inner exception.
                throw new MapiHelperFailedException(
                    $"Exception waiting for a specific response from process '{processName}' PID {processId} on requested action '{actionName}'. {ex.Message}"
                    ,ex
                );
            }
            finally
            {
                // Runs on every exit, whether success, timeout or error, so the waiter count never
                // stays raised. The guard keeps it from going below zero.
                lock (lockProcessResponseQueueChange)
                {
                    if (numberOfThreadsWaitingForResponseFromProcess > 0)
                        numberOfThreadsWaitingForResponseFromProcess--;
                }
            }
        }

        /// <summary>
        /// Close only frees this Process object's handle; it does not end the process. So after 2
        /// seconds the PID is looked up again, and if the process still exists it is killed after 1
        /// more second.
        /// </summary>
        private static void CloseOrKillProcess(int? processId)
        {
            try
            {
                // A PID that no longer exists leaves a null here. Close then throws, and the catch
                // logs the exception instead of the exit message.
                Process Outlook2016ProfileCreatorProcess = ProcessHelper.FindProcessById(processId.Value);
                Outlook2016ProfileCreatorProcess.Close();

                // The pause gives the process time to exit by itself before it is looked up again.
                System.Threading.Thread.Sleep(2000); // Give it some time to close

                // Looked up by PID again. Null means the process is gone.
                Outlook2016ProfileCreatorProcess = ProcessHelper.FindProcessById(processId.Value);
                if (Outlook2016ProfileCreatorProcess != null)
                {
                    System.Threading.Thread.Sleep(1000); // Give it some time to close

                    ClientAppLogging.Log($"Killing process {processId}", TraceEventType.Error, 7575757);
                    // Kill on a process that exits at the same moment throws, and the catch below
                    // logs it.
                    Outlook2016ProfileCreatorProcess.Kill();
                }
                else
                    ClientAppLogging.Log($"Process {processId} has exited", TraceEventType.Verbose);
            }
            catch (Exception exception)
            {
                // All failures are only logged, so closing never throws to the migrator path.
                ClientAppLogging.Log($"Exception closing process {processId}: {exception.Message}", TraceEventType.Error, 7575757);
            }
        }

        /// <summary>
        /// The receive handler for the per-request response pipes. It forwards progress, issue
        /// reports and sign-in dialog requests straight away, and queues results only while a
        /// thread is waiting.
        /// </summary>
        public void processToApp_MessageReceived(object sender, MessageEventArgs args)
        {
            // Any message, even one that fails to parse, counts as a sign of life for the process
            // liveness test.
            LastMessageReceivedFromProcess = DateTime.UtcNow;
            try
            {
                // As in the helper handler, a message that is not an ActionMessage throws here and
                // is logged by the catch.
                ActionMessage message = (ActionMessage)MessageSerializers.DeserializeMessage(args.Message);
                switch (message.Action)
                {
                    case "HelperActionResultData":
                        HelperActionResultData resultData = message.Data.DeserializeFromBase64<HelperActionResultData>();
                        // Originator is used only in the log line for dropped results.
                        string processName = message.Originator;
                        // Read without the lock. Results that arrive while no thread is waiting
                        // are logged and dropped.
                        if (numberOfThreadsWaitingForResponseFromProcess > 0)
                        {
                            lock (lockProcessResponseQueueChange)
                            {
                                processResponseDataQueue.Add(resultData);
                            }
                            ClientAppLogging.Log($"Action result message received from helper - {resultData.action}",
                                             TraceEventType.Verbose);
                        }
                        else
                        {
                            ClientAppLogging.Log($"Ignore {resultData.action} message received from {processName} when not waiting on a response",
                                             TraceEventType.Verbose);
                        }
                        // Signalled in both cases, so a waiting thread rechecks the queue at once.
                        ProcessHelper.ProcessWaitHandle.Set();
                        break;
                    case "MigrationUpdate":
                        UpdateArgs updateArgs = message.Data.DeserializeFromBase64<UpdateArgs>();
                        // Progress updates older than 1 second are dropped so the UI does not fall
                        // behind a chatty process. The check compares the sender's timestamp with
                        // the local UTC clock.
                        if (message.MessageDateTime < DateTime.UtcNow.AddSeconds(-1))
                        {
                            // Example: an update stamped 1.5 seconds before the local clock reads
                            // is skipped. One stamped half a second before is raised.
                            ClientAppLogging.Log($"Skipping stale MigrationEngineProxy OnUpdate: {updateArgs.CurrentTask}", TraceEventType.Information);
                            break;
                        }
                        ClientAppLogging.Log($"MigrationEngineProxy OnUpdate: {updateArgs.CurrentTask}", TraceEventType.Information);
                        if (OnUpdate != null)
                        {
                            OnUpdate(this, updateArgs);
                        }
                        else
                            ClientAppLogging.Log($"No OnUpdate event handler", TraceEventType.Error, 7575757);
                        break;
                    case "MigrationMilestone":
                        MilestoneArgs milestoneArgs = message.Data.DeserializeFromBase64<MilestoneArgs>();
                        // Passed and BringToFront are logged along with the message, unlike in the
                        // helper handler.
                        ClientAppLogging.Log($"MigrationEngineProxy OnMilestone: {milestoneArgs.Message} Passed: {milestoneArgs.Passed} BringToFront: {milestoneArgs.BringToFront}", TraceEventType.Information);

                        if (OnMilestone != null)
                        {
                            OnMilestone(this, milestoneArgs);
                        }
                        else
                            ClientAppLogging.Log($"No OnMilestone event handler", TraceEventType.Error, 7575757);
                        break;
                    case "MigrationCompleted":
                        CompletedArgs completedArgs = message.Data.DeserializeFromBase64<CompletedArgs>();
                        ClientAppLogging.Log($"MigrationEngineProxy OnMigrationComplete: {(completedArgs.Success ? "Success" : "Error")}", TraceEventType.Information);

                        if (OnMigrationComplete != null)
                        {
                            OnMigrationComplete(this, completedArgs);
                        }
                        else
                            ClientAppLogging.Log($"No OnMigrationComplete event handler", TraceEventType.Error, 7575757);
                        break;
                    case "MigrationError":
                        // From a process, MigrationError carries an IssueReport that is forwarded
                        // to the service. It is not raised as OnError.
                        IssueReport errorIssueReport = message.Data.DeserializeFromBase64<IssueReport>();
                        // The report goes to the service as it is. The process's MigrationError
                        // never raises OnError.
                        ClientAppLogging.Log($"MigrationEngineProxy IssueReport: {errorIssueReport.title}", TraceEventType.Information);
                        _clientOperations.SendIssueReport(errorIssueReport);
                        break;
                    // Migration updates from the process go to the service through client
                    // operations, not to OnUpdate.
                    case "MigrationMigrationUpdate":
                        MigrationUpdate updateCommand = message.Data.DeserializeFromBase64<MigrationUpdate>();
                        ClientAppLogging.Log($"MigrationEngineProxy MigrationUpdate: {updateCommand.title}", TraceEventType.Information);
                        _clientOperations.SendMigrationUpdate(updateCommand);
                        break;
                    case "IssueReport":
                        IssueReport issueReport = message.Data.DeserializeFromBase64<IssueReport>();
                        // Forwarded whatever its intervention level.
                        var interventionLevel = issueReport.interventionLevel;
                        ClientAppLogging.Log($"MigrationEngineProxy will forward IssueReport: {issueReport.title}",
                                             TraceEventType.Information);
                        _clientOperations.SendIssueReport(issueReport);
                        break;
                    // The process asks the app to deal with a sign-in window. The window name and
                    // data are passed on unchanged.
                    case "HandleSigninDialog":
                        HandleDialogArgs handleDialogArgs = message.Data.DeserializeFromBase64<HandleDialogArgs>();
                        ClientAppLogging.Log($"MigrationEngineProxy Handle dialog: {handleDialogArgs.WindowName}", TraceEventType.Information);
                        _clientOperations.HandleWin32Dailog(handleDialogArgs.WindowName, handleDialogArgs.data);
                        break;
                    default:
                        ClientAppLogging.Log("Unrecognized Message Received from process - " + message.Action,
                                         TraceEventType.Verbose);
                        break;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("An error occurred while attempting to process an action message in processToApp_MessageReceived.",
                                ex,
                                TraceEventType.Error,
                                2400001);
            }
            // Stamped again after the handling, so slow forwarding is not counted as process
            // silence.
            LastMessageReceivedFromProcess = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the new PID, or null when the executable is missing, the arguments fail the
        /// character check, or start-up fails. An instance that is already running only adds a note
        /// to the log.
        /// </summary>
        public Nullable<int> startOutlook2016ProfileCreator(bool is64bit, string arguments, ref StringBuilder sb, bool hidden = true)
        {
            // The path depends on bitness. The same path is used for the running check, the
            // existence check and the start.
            string outlook2016ProfileCreatorPath = Outlook2016ProfileCreatorProcess.Outlook2016ProfileCreatorPath(is64bit);
            try
            {
                ProcessHelper outlookProcessHelper = new ProcessHelper(ApplicationConstants.ProcessNameOutlook2016ProfileCreator, outlook2016ProfileCreatorPath);
                if (outlookProcessHelper.IsRunning)
                {
                    string msg = "Another (" + (is64bit ? "64" : "32") + " bit Outlook2016ProfileCreator Process is running '" + outlookProcessHelper.ProcessName + "'";
                    sb.AppendLine(msg);
                    ClientAppLogging.Log(msg, TraceEventType.Verbose);
                }
                // A missing executable returns null before the arguments are checked.
                if (!System.IO.File.Exists(outlook2016ProfileCreatorPath))
                {
                    string msg = "(" + (is64bit ? "64" : "32") + " bit Outlook2016ProfileCreator Process cannot be started. It is not installed at " + outlook2016ProfileCreatorPath;
                    sb.AppendLine(msg);
                    ClientAppLogging.Log(msg, TraceEventType.Error, 757457);
                    EventLogHelper.LogRecentAppCrashAndAntivirusEvents();
                    return null;
                }

                string helperCommandAndArguments = string.Empty;
                // The allow-list covers letters, digits, spaces, quotes and a few symbols. Any
                // other character, a backslash included, refuses the start. The migrator's copy of
                // this check only logs a warning.
                if (!Regex.IsMatch(arguments, @"^[_.&@|/%+=\-\p{Ll}\p{Lu}\p{Lt}\p{Lo}\p{Nd}\p{Pc}\p{Lm}\p{Mn}\p{Nd} '""]+$"))
                {
                    ClientAppLogging.Log("Outlook2016ProfileCreatorProces: arguments '" + arguments + "' has unacceptable character(s)", TraceEventType.Error);
                    sb.AppendLine("Outlook2016ProfileCreatorProces process cannot be started. username '" + arguments + "' has unacceptable character(s)");
                    return null;
                }
                // Only arguments that pass the check get this far, and they are used exactly as
                // given.
                helperCommandAndArguments = arguments;

                try
                {
                    ClientAppLogging.Log("Creating " + (is64bit ? "64" : "32") + " bit Outlook2016ProfileCreatorProcess with arguments '" + helperCommandAndArguments + "'", TraceEventType.Verbose);
                    // UseShellExecute false is needed for CreateNoWindow to take effect, and it
                    // starts the executable path directly.
                    Process Outlook2016ProfileCreatorProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = outlook2016ProfileCreatorPath,
                            CreateNoWindow = hidden,
                            WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                            UseShellExecute = false,
                            Arguments = helperCommandAndArguments
                        }
                    };
                    // The PID is taken only when Start reports a new process, unlike the migrator
                    // start below.
                    if (Outlook2016ProfileCreatorProcess.Start())
                    {
                        int processId = Outlook2016ProfileCreatorProcess.Id;
                        string msg = $"{(is64bit ? "64" : "32")} bit Outlook2016ProfileCreator '{processId}' started.";
                        sb.AppendLine(msg);
                        ClientAppLogging.Log(msg, TraceEventType.Verbose);
                        return processId;
                    }
                    // A false Start returns null, which the caller turns into a failed result.
                    string problem = (is64bit ? "64" : "32") + " bit Outlook2016ProfileCreator failed to start '" + outlook2016ProfileCreatorPath + "'.";
                    sb.AppendLine(problem);
                    ClientAppLogging.Log(problem, TraceEventType.Error, 757575);
                    EventLogHelper.LogRecentAppCrashAndAntivirusEvents();
                    return null;
                }
                catch (Exception ex)
                {
                    // An exception from creating or starting the process is logged and gives null.
                    string msg = "Exception attempting to start " + outlook2016ProfileCreatorPath + ". " + ex.Message;
                    sb.AppendLine(msg);
                    ClientAppLogging.Log(msg, ex, TraceEventType.Error, 757575);
                    return null;
                }
            }
            catch (Exception ex)
            {
                string msg = "Exception in startOutlook2016ProfileCreator " + outlook2016ProfileCreatorPath + ". " + ex.Message;
                sb.AppendLine(msg);
                ClientAppLogging.Log(msg, ex, TraceEventType.Error, 757457);
                EventLogHelper.LogRecentAppCrashAndAntivirusEvents();
            }
            // Reached only after the outer catch. Every path inside the try returns on its own.
            return null;
        }

        /// <summary>
        /// Always runs through the creator process with a one-hour limit. A failed or silent
        /// creator throws MapiHelperFailedException instead of returning false.
        /// </summary>
        public bool Create2016Profile(bool is64bit, string profileName, string userName, string emailAddess, string destpw, bool noCacheMode, out string reason)
        {
            StringBuilder sb = new StringBuilder();
            // The password is encrypted in the current user's scope before it goes on the command
            // line. The creator has to run as the same user to decrypt it.
            string encryptedDestpw = StorageHelper.EncryptWithUserScope(destpw);
            // The format string puts an empty fifth argument after two spaces, so noCacheMode is
            // never passed. The timeout is 3600 seconds.
            HelperActionResultData actionResult = StartCreatorAndWaitForActionResult(is64bit,"CREATE2016",
                                                                                        String.Format("{0} {1} {2} {3}  {4}",
                                                                                                        QuoteArgument(profileName),
                                                                                                        QuoteArgument(userName),
                                                                                                        QuoteArgument(emailAddess),
                                                                                                        QuoteArgument(encryptedDestpw),
                                                                                                        ""),
                                                                                        3600);
            // The creator's reason and success are returned as they are.
            reason = actionResult.reason;
            return actionResult.success;
        }

        /// <summary>
        /// Uses the creator's default 180-second limit. Only the quoted profile name follows the
        /// action.
        /// </summary>
        public bool Delete2016Profile(bool is64bit, string profileName, out string reason)
        {
            StringBuilder sb = new StringBuilder();
            HelperActionResultData actionResult = StartCreatorAndWaitForActionResult(is64bit,"DELETE",
                                                                                        String.Format("{0}",
                                                                                                        QuoteArgument(profileName)));
            reason = actionResult.reason;
            return actionResult.success;
        }

        /// <summary>
        /// Sends the VALIDATE2016 action with the quoted profile name and email address, under the
        /// default 180-second limit.
        /// </summary>
        public bool Validate2016Profile(bool is64bit, string profileName, string emailAddess, bool noCacheMode, out string reason)
        {
            StringBuilder sb = new StringBuilder();
            HelperActionResultData actionResult = StartCreatorAndWaitForActionResult(is64bit,"VALIDATE2016",
                                                                                        String.Format("{0} {1}", 
                                                                                                        QuoteArgument(profileName), 
                                                                                                        QuoteArgument(emailAddess)));
            reason = actionResult.reason;
            return actionResult.success;
        }

        /// <summary>
        /// The list comes back as a single string in the reply's reason field.
        /// </summary>
        public bool Get2016ProfileList(bool is64bit, string responsePipeName, out string resultString)
        {
            StringBuilder sb = new StringBuilder();
            HelperActionResultData actionResult = StartCreatorAndWaitForActionResult(is64bit,"LIST", "");
            resultString = actionResult.reason;
            return actionResult.success;
        }


        /// <summary>
        /// Same flow as the creator path, but the migrator is closed or killed after it answers. If
        /// the wait throws, the process is not closed here.
        /// </summary>
        private HelperActionResultData StartMigratorAndWaitForActionResult(bool is64BitOutlook, string actionName, string parameters, int maxTimeToWait = 180)
        {
            // As on the creator path, every creator and migrator of both bitnesses is stopped
            // before the new migrator starts.
            stopCreatorAndMigratorProcesses();

            Nullable<int> startedProcessId = null;

            try
            {
                // The response pipe name follows the same thread-based pattern as the creator's,
                // so a creator and a migrator on one thread use the same name one after the other.
                using (NamedPipeStreamServer responseServer = new NamedPipeStreamServer($"{ApplicationConstants.Pipe.Names.CreatorPipe}_{Thread.CurrentThread.ManagedThreadId}"))
                {
                    responseServer.MessageReceived += processToApp_MessageReceived;
                    string responsePipeName = responseServer.PipeName;

                    // Clears any stale signal before launch, as on the creator path.
                    ProcessHelper.ProcessWaitHandle.Reset();

                    const int checkProcessRunningInterval = 45; // sec

                    // Builds the same command-line layout as the creator: action, quoted response
                    // pipe name, then the parameters.
                    string helperCommandAndArguments = string.Format("{0} \"{1}\" {2}", actionName, responsePipeName, parameters);
                    DateTime requestDateTime = DateTime.UtcNow;

                    StringBuilder background = new StringBuilder();
                    // Null here comes only from a missing executable or an exception. A false
                    // Start still returns a PID.
                    startedProcessId = startOutlook2016Migrator(is64BitOutlook, helperCommandAndArguments, ref background);
                    if (!startedProcessId.HasValue)
                    {
                        return new HelperActionResultData(actionName, Guid.Empty)
                        {
                            reason = background.ToString(),
                            success = false
                        };
                    }

                    // Restarts the clock when start-up used half the budget. Example:
                    // migrationTimeout 1,800 gives a 900-second threshold.
                    if (DateTime.UtcNow >= requestDateTime.AddSeconds(maxTimeToWait / 2))
                    {
                        ClientAppLogging.Log(String.Format("Outlook2016Migrator process '{0}' took {1} seconds to start, resetting timer",
                                              startedProcessId,
                                              (DateTime.UtcNow - requestDateTime).TotalSeconds), TraceEventType.Verbose);
                        requestDateTime = DateTime.UtcNow;
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("Outlook2016Migrator process '{0}' took {1} seconds to start",
                                              startedProcessId,
                                              (DateTime.UtcNow - requestDateTime).TotalSeconds), TraceEventType.Verbose);
                    }

                    HelperActionResultData response= WaitForResponseFromProcess(startedProcessId, "Outlook2016Migrator", actionName, 
                                                      maxTimeToWait, responsePipeName, ref requestDateTime, checkProcessRunningInterval);

                    // Takes at least 2 seconds, and about 3 more when the process has to be
                    // killed, before the response is returned.
                    CloseOrKillProcess(startedProcessId);

                    return response;
                }
            }
            catch (System.IO.IOException ex)
            {
                throw new MapiHelperFailedException("Request to Migrator failed with IOException", ex);
            }
            catch (Exception ex)
            {
                throw new MapiHelperFailedException("Request to Migrator failed", ex);
            }
        }

        public Nullable<int> startOutlook2016Migrator(bool is64bit, string arguments, ref StringBuilder sb, bool hidden = true)
        {
            // The path depends on bitness and is used for the running check, the existence check
            // and the start.
            string outlook2016MigratorPath = Outlook2016MigratorProcess.Outlook2016MigratorPath(is64bit);
            try
            {
                ProcessHelper outlookProcessHelper = new ProcessHelper(ApplicationConstants.ProcessNameOutlook2016Migrator, outlook2016MigratorPath);
                if (outlookProcessHelper.IsRunning)
                {
                    string msg = "Another (" + (is64bit ? "64" : "32") + " bit Outlook2016Migrator Process is running '" + outlookProcessHelper.ProcessName + "'";
                    sb.AppendLine(msg);
                    ClientAppLogging.Log(msg, TraceEventType.Verbose);
                }
                // A missing executable returns null before any arguments are examined.
                if (!System.IO.File.Exists(outlook2016MigratorPath))
                {
                    string msg = "(" + (is64bit ? "64" : "32") + " bit Outlook2016Migrator Process cannot be started. It is not installed at " + outlook2016MigratorPath;
                    sb.AppendLine(msg);
                    ClientAppLogging.Log(msg, TraceEventType.Error, 757457);
                    EventLogHelper.LogRecentAppCrashAndAntivirusEvents();
                    return null;
                }

                string helperCommandAndArguments = string.Empty;
                if (!Regex.IsMatch(arguments, @"^[_.&@|/%+=\-\p{Ll}\p{Lu}\p{Lt}\p{Lo}\p{Nd}\p{Pc}\p{Lm}\p{Mn}\p{Nd} '""]+$"))
                {
                    string msg = "Warning: startOutlook2016Migrator: arguments '" + arguments + "' has unacceptable character(s)";
                    ClientAppLogging.Log(msg, TraceEventType.Error);
                    sb.AppendLine(msg);
                }
                // The arguments are used as given whether or not they passed the character check.
                helperCommandAndArguments = arguments;

                try
                {
                    ClientAppLogging.Log(
                        "Creating " + (is64bit ? "64" : "32") + " bit Outlook2016Migrator Process with '" +
                        helperCommandAndArguments + "'", TraceEventType.Verbose);
                    Process Outlook2016MigratorProcess = new Process();
                    Outlook2016MigratorProcess.StartInfo = new ProcessStartInfo
                    {
                        FileName = outlook2016MigratorPath,
                        CreateNoWindow = hidden,
                        WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                        UseShellExecute = false,
                        Arguments = helperCommandAndArguments
                    };
                    if (MAPIHelperPipe == null)
                    {
                        ClientAppLogging.Log("Ready to handle messages from Outlook2016Migrator", TraceEventType.Verbose);
                    }
                    // The result of Start changes only the log line. It does not change what is
                    // returned.
                    bool started = Outlook2016MigratorProcess.Start();
                    string msg = (is64bit ? "64" : "32") + " bit Outlook2016Migrator " +
                                 (started ? "started" : "did not start");
                    sb.AppendLine(msg);
                    ClientAppLogging.Log(msg, TraceEventType.Verbose);
                    // The PID is returned even when Start reports false, so a migrator that never
                    // started is found out only by the liveness check after 5 minutes.
                    return Outlook2016MigratorProcess.Id;
                }
                catch (Exception ex)
                {
                    string msg = "Exception attempting to start " + outlook2016MigratorPath + ". " + ex.Message;
                    sb.AppendLine(msg);
                    ClientAppLogging.Log(msg, ex, TraceEventType.Error, 757575);
                    EventLogHelper.LogRecentAppCrashAndAntivirusEvents();
                    // An exception from building or starting the process is logged and gives null.
                    return null;
                }
            }
            catch (Exception ex)
            {
                string msg = "Exception in startOutlook2016Migrator " + outlook2016MigratorPath + ". " + ex.Message;
                sb.AppendLine(msg);
                ClientAppLogging.Log(msg, ex, TraceEventType.Error, 757457);
                EventLogHelper.LogRecentAppCrashAndAntivirusEvents();
            }
            // Reached only after the outer catch. Every path inside the try returns on its own.
            return null;
        }


        public bool Migrate2016(bool is64bit, string sourceProfileName, string sourceStoreName,
                                string sourcepw,
                                string destinationProfileName, string destinationEmailAddress, string destinationUserName, string destpw,
                                string scopes, string options, ref DetailedResults detailedResults,
                                int migrationTimeout)
        {
            // An empty password becomes a fixed placeholder so that an empty argument never
            // reaches the encryptor or the command line.
            if (string.IsNullOrEmpty(sourcepw))
                sourcepw = "xxxxxx";
            // Encrypted in the current user's scope, as in Create2016Profile, so the migrator has
            // to run as the same user.
            string encryptedSourcepw = StorageHelper.EncryptWithUserScope(sourcepw);
            if (string.IsNullOrEmpty(destpw))
                destpw = "xxxxxx";
            string encryptedDestpw = StorageHelper.EncryptWithUserScope(destpw);

            StringBuilder sb = new StringBuilder();
            // The logged line masks both passwords and shows the plain arguments, not the quoted
            // form actually sent.
            ClientAppLogging.Log($"Arguments for starting Outloo2016Migrator 'MIGRATE \"{sourceProfileName}\" \"{sourceStoreName}\" \"**********\" \"{destinationProfileName}\" \"{destinationEmailAddress}\" \"{destinationUserName}\" \"**********\" \"{scopes}\" \"{options}\"'", TraceEventType.Verbose);
            // After MIGRATE and the pipe name, the nine quoted arguments come in this order:
            // source profile, source store, encrypted source password, destination profile, email
            // address, user name, encrypted destination password, scopes and options.
            HelperActionResultData actionResult = StartMigratorAndWaitForActionResult(is64bit,"MIGRATE",
                                                                                        $"{QuoteArgument(sourceProfileName)} {QuoteArgument(sourceStoreName)} {QuoteArgument(encryptedSourcepw)} " +
                                                                                        $"{QuoteArgument(destinationProfileName)} {QuoteArgument(destinationEmailAddress)} {QuoteArgument(destinationUserName)} {QuoteArgument(encryptedDestpw)} " +
                                                                                        $"{QuoteArgument(scopes)} {QuoteArgument(options)}",
                                                                                        migrationTimeout);
            try
            {
                // The migrator's result replaces the caller's results outright, unlike the helper
                // path, which merges them.
                detailedResults = actionResult.detailedResultsDict;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to assign resultData detailedResults",
                                ex,
                                TraceEventType.Error,
                                757457);
            }

            // A failed migration still replaces detailedResults with whatever the reply carried.
            return actionResult.success;
        }

        /// <summary>
        /// Quotes one value as a single command-line argument for the standard Windows argument
        /// parser. A run of backslashes is literal unless it precedes a quote, so it is doubled
        /// only there. Example: a\"b becomes "a\\\"b", with three backslashes before the quote, and
        /// c:\dir\ becomes "c:\dir\\". A null value becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // The opening quote is written first. The closing quote is added after any trailing
            // backslashes are doubled.
            StringBuilder quoted = new StringBuilder("\"");
            // Counts the backslashes seen since the last other character. Nothing is written for
            // them until that count is settled.
            int backslashes = 0;
            // Backslashes are only counted here and written once the next character shows whether
            // they precede a quote.
            foreach (char c in value ?? string.Empty)
            {
                // Example: a\b counts one backslash. Then b is not a quote, so one backslash is
                // written back, giving "a\b".
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // A quote after n backslashes needs 2n+1 of them: 2n give back the n literal
                // backslashes and the last one escapes the quote itself.
                if (c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                // Any pending backslashes have just been written, so the character lands right
                // after them.
                quoted.Append(c);
                // The count restarts after each character that is not a backslash, so only
                // backslashes directly before a quote or the end are doubled.
                backslashes = 0;
            }
            // Trailing backslashes sit just before the closing quote, so they are doubled to keep
            // that quote from being escaped.
            quoted.Append('\\', backslashes * 2);
            // The closing quote follows the doubled trailing backslashes, so the parser reads it
            // as the end of the argument.
            quoted.Append('"');
            return quoted.ToString();
        }

        #endregion Action results from calls to helper functions
    }
}
