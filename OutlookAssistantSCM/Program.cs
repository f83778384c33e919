using System;
using System.Diagnostics;
using System.Threading;
using AsyncPipes;
using BravoTro.Common.IoT.Model;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;
using CYDATIA.Client.Events.Model;
using CYDATIA.Client.Events.Model.Attributes;
using GALLANIX.RALDEZO.EventManagement;
using Ninject;
using OutlookAssistantSCM.Model;
using static BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.Pipe;

[assembly: EventOrigin(EventOrigin.SCM)]

namespace OutlookAssistantSCM
{
    /// <summary>
    /// Entry point: keeps the IoT link on the device token of the first argument (or of the stored
    /// state) and relays between it and the clients of the SCM pipe.
    /// </summary>
    internal class Program
    {
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(2);
        private static readonly SCMConnector _connector = new SCMConnector();
        private static NamedPipeStreamServer _pipe;
        private static Timer _heartbeat;

        private static void Main(string[] args)
        {
            // Served first, so the clients are connected by the time the link reports anything.
            _pipe = new NamedPipeStreamServer(Names.OutlookAssistantSCMPipe);
            var kernel = NinjectKernelConfig.GenerateKernel();
            LoggingHelper.SetupLogging(ApplicationConstants.LocalFiles.LogFiles.OutlookAssistantSCM, kernel.Get<IEventDispatcher>());
            ClientAppLogging.Log($"Starting BravoTro OutlookAssistantSCM Version: {AppSettings.AppVersion}", TraceEventType.Information);

            var deviceToken = args.Length > 0 ? args[0] : IoTHelper.ReadIoTClientState()?.DeviceToken;
            if (string.IsNullOrEmpty(deviceToken))
            {
                ClientAppLogging.Log("OutlookAssistantSCM has no device token", TraceEventType.Warning);
                return;
            }

            _pipe.MessageReceived += Pipe_MessageReceived;
            _connector.MessageReceivedEvent += (sender, data) => _pipe.SendMessage(Targets.OutlookAssistantSCM, Targets.Client, CommandToClient.PollNow, data);
            _connector.RefreshTokenEvent += (sender, data) => _pipe.SendMessage(Targets.OutlookAssistantSCM, Targets.Client, CommandToClient.RefreshToken, data);

            Connect(deviceToken);
            _heartbeat = new Timer(SendHeartbeat, null, TimeSpan.Zero, HeartbeatInterval);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts the receive loop and the direct-method handler on the token and stores it.
        /// </summary>
        private static void Connect(string deviceToken)
        {
            _connector.ReceiveMessagesAsync(deviceToken);
            _connector.RegisterForCloudMethodNotificationAsync();
            IoTHelper.SaveIoTClientState(new OutlookAssistantSCMState { IsRegistered = true, DeviceToken = deviceToken });
        }

        private static void Pipe_MessageReceived(object sender, MessageEventArgs args)
        {
            var message = (ActionMessage)MessageSerializers.DeserializeMessage(args.Message);
            ClientAppLogging.Log($"Message received from client - {message.Action}", TraceEventType.Verbose);

            switch (message.Action)
            {
                case CommandToService.SendMessageToIoT:
                    _connector.SendDataToCloudAsync(new DeviceMessage { MessageType = Constants.MessageTypes.Auditing, Data = message.Data });
                    break;
                case CommandToService.RegisterIoT:
                    // The client's answer to RefreshToken: a new device token.
                    Connect(message.Data);
                    break;
            }
        }

        private static async void SendHeartbeat(object state)
        {
            var error = await _connector.SendHeartbeatAsync();
            if (error != null)
            {
                ClientAppLogging.Log("SCM heartbeat failed: " + error, TraceEventType.Verbose);
            }
        }
    }
}
