using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using AsyncPipes;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using Actions = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions;
using CommandToService = BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.Pipe.CommandToService;

namespace BravoTro.MigrationAssistant.CVService
{
    /// <summary>
    /// The Windows service. It serves the client's service pipe and polls the web service for the
    /// service actions on its interval; ServiceOperations and the ActionQueue do the work.
    /// </summary>
    public class BravoTroService : ServiceBase
    {
        private const int ServiceErrorCode = 3000103;

        private readonly IServiceOperations _serviceOperations;
        private readonly ISharedOperations _sharedOperations;
        private readonly IActionQueue _actionQueue;
        private readonly object syncRoot = new object();
        private Timer pollingTimer;

        public BravoTroService(IServiceOperations serviceOperations, ISharedOperations sharedOperations, IActionQueue actionQueue)
        {
            ServiceName = ApplicationConstants.ServiceName;
            _serviceOperations = serviceOperations;
            _sharedOperations = sharedOperations;
            _actionQueue = actionQueue;
        }

        /// <summary>
        /// Starts the service without the service control manager, e.g. from a console.
        /// </summary>
        public void Start(string[] args)
        {
            OnStart(args);
        }

        protected override void OnStart(string[] args)
        {
            ClientAppLogging.Log(string.Format("Starting {0} Version: {1}", ServiceName, AppSettings.AppVersion), TraceEventType.Information);
            var pipe = new NamedPipeStreamServer(ApplicationConstants.Pipe.Names.CommonClientServicePipe);
            pipe.MessageReceived += ClientMessageReceived;
            _serviceOperations.ServiceToClientPipe = pipe;
            lock (syncRoot)
            {
                pollingTimer = new Timer(_serviceOperations.ServicePollingInterval) { AutoReset = false };
                pollingTimer.Elapsed += PollingPass;
                pollingTimer.Start();
            }
        }

        protected override void OnStop()
        {
            lock (syncRoot)
            {
                pollingTimer?.Dispose();
                pollingTimer = null;
            }
            _serviceOperations.ServiceToClientPipe?.Dispose();
            _serviceOperations.ServiceToClientPipe = null;
            ClientAppLogging.Log("Stopped " + ServiceName, TraceEventType.Information);
        }

        /// <summary>
        /// Sends the reports that could not be delivered before, fetches the service actions unless
        /// polling is delayed, performs the queued ones and has the client start the SCM for a
        /// signed-in user; the next pass follows after the polling interval, which an action may
        /// have changed.
        /// </summary>
        private void PollingPass(object sender, ElapsedEventArgs e)
        {
            try
            {
                _sharedOperations.SendPendingCompletedActionResults();
                if (!_serviceOperations.ShouldDelayPolling)
                {
                    _serviceOperations.GetServiceActions(_actionQueue);
                }
                _actionQueue.ActionThreadProcessing();
                _serviceOperations.EnsureOutlookAssistantSCMIsRunningIfNeeded();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception during service polling", ex, TraceEventType.Error, ServiceErrorCode);
            }

            lock (syncRoot)
            {
                // A timer replaced or disposed by Stop is not started again.
                if (pollingTimer == sender)
                {
                    pollingTimer.Interval = _serviceOperations.ServicePollingInterval;
                    pollingTimer.Start();
                }
            }
        }

        private void ClientMessageReceived(object sender, MessageEventArgs args)
        {
            try
            {
                var message = (ActionMessage)MessageSerializers.DeserializeMessage(args.Message);
                ClientAppLogging.Log("Message received from the client - " + message.Action, TraceEventType.Verbose);

                switch (message.Action)
                {
                    case CommandToService.StartServicePollingForUser:
                        PollForUser(StorageHelper.DeserializeString<SKUserData>(message.Data));
                        break;
                    case CommandToService.Signout:
                        _serviceOperations.PollingForWindowsUser = null;
                        _serviceOperations.CurrentUserToken = Guid.Empty;
                        break;
                    case CommandToService.SendPCInventory:
                        _serviceOperations.ExecuteInventoryUpdate();
                        break;
                    case CommandToService.DisableWindowsSearchForOutlook:
                        _serviceOperations.ExecuteDisableWindowsSearch(message.Data == "enable");
                        break;
                    case CommandToService.SetAutodiscoverRegistryKeys:
                        ExecuteForClient(Actions.SetAutodiscoverRegistryKeys.ID, Actions.SetAutodiscoverRegistryKeys.Description);
                        break;
                    case CommandToService.ResetAutodiscoverRegistryKeys:
                        ExecuteForClient(Actions.ResetAutodiscoverRegistryKeys.ID, Actions.ResetAutodiscoverRegistryKeys.Description);
                        break;
                    case CommandToService.SetOffice2013C2RPatchRegistryKeys:
                        ExecuteForClient(Actions.SetOffice2013C2RRegistryKeys.ID, Actions.SetOffice2013C2RRegistryKeys.Description);
                        break;
                    case CommandToService.Handshake:
                        // The client's answer to the service's Handshake.
                        _serviceOperations.clientHandshakeTime = DateTime.UtcNow;
                        break;
                    case CommandToService.PromptForInstallGoAheadActionCompleted:
                        // The result first: the installation waits for the data.
                        bool goAhead;
                        _serviceOperations.LastActionResult = bool.TryParse(message.Data, out goAhead) && goAhead;
                        _serviceOperations.LastActionData = message.Data ?? string.Empty;
                        break;
                    case CommandToService.ActivityTerminated:
                        ClientAppLogging.Log("The client terminated its activity", TraceEventType.Information);
                        break;
                    default:
                        ClientAppLogging.Log("Unrecognized message from the client - " + message.Action, TraceEventType.Warning);
                        break;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception handling a message from the client", ex, TraceEventType.Error, ServiceErrorCode);
            }
        }

        /// <summary>
        /// The client names its signed-in user; the service polls and acts for that user from now
        /// on, without a delay that an earlier action set.
        /// </summary>
        private void PollForUser(SKUserData user)
        {
            _serviceOperations.PollingForWindowsUser = user.WindowsUser;
            _serviceOperations.CurrentBravoTroUser = user.BravoTroUserName;
            _serviceOperations.CurrentSID = user.SID;
            _serviceOperations.CurrentPCToken = user.PCToken;
            _serviceOperations.CurrentUserToken = user.UserToken;
            _serviceOperations.CurrentProfilePath = RegistryHelper.SafeGetProfilePathForSid(user.SID, null);
            _serviceOperations.CurrentAppDataPath = RegistryHelper.GetUserAppDataPath(RegistryHelper.GetUserKey(user.WindowsUser, user.SID), "Local AppData");
            _serviceOperations.DelayPollingTill = DateTime.MinValue;
            ClientAppLogging.Log(string.Format("Polling for Windows user '{0}' ({1})", user.WindowsUser, user.BravoTroUserName), TraceEventType.Information);
        }

        private void ExecuteForClient(int actionId, string description)
        {
            var result = _serviceOperations.ExecuteServiceAction(new CVAction { ActionID = actionId, ActionDescription = description });
            ClientAppLogging.Log(string.Format("{0} for the client: {1}", description, result.Information.Status), TraceEventType.Information);
        }
    }
}
