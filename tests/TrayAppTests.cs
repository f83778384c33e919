using System;
using System.IO;
using System.Linq;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;
using MigrationWebService;
using Ninject;
using SelleNo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tray app's (OutlookAssistant) poll for client actions, ClientActions.GetAndPerformClientActions, as
    /// its kernel builds it, against the web-service stand-in. The rest of OutlookAssistant needs WPF.
    /// </summary>
    [Collection("Persisted client data")]
    public class TrayAppTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer server;
        private readonly IKernel kernel;

        public TrayAppTests(StandInServer server)
        {
            this.server = server;
            var folder = Path.Combine(Path.GetTempPath(), "TrayAppTests-" + Guid.NewGuid().ToString("N"));
            ApplicationConstants.SystemFolders.CYDATIAAppDataFolder = ApplicationConstants.SystemFolders.CYDATIAServiceDataFolder = folder;
            StorageHelper._UserDataFolder = StorageHelper._SystemDataFolder = folder;
            kernel = new Ninject.StandardKernel(new BravoTro.MigrationAssistant.ClientFramework.NinjectModule(), new BravoTro.MigrationAssistant.Helpers.NinjectModule(), new GALLANIX.RALDEZO.EventManagement.NinjectModule());
        }

        private void Queue(params CVAction[] actions)
        {
            var file = DataFile.Load(server.dataFile);
            file.Actions.AddRange(actions.Select(a => new DataFile.QueuedAction { For = "alice@example.com", Kind = "Client", Action = a }));
            file.Save();
        }

        private string StatusOf(int actionId)
        {
            return DataFile.Load(server.dataFile).Actions.Last(a => a.Kind == "Client" && a.Action.ActionID == actionId).Status;
        }

        [Fact]
        public void ClientActionsArePerformedInOrderAndReportedAndADelayOrAnUnknownActionEndsThePollingRound()
        {
            var client = kernel.Get<IClientOperations>();
            Assert.True(client.RegisterUser("alice@example.com", "Secret-123", "machine-tray", "alice").Successful);
            client.ClientStateDataInMemory.SignedIn = true;
            var actions = kernel.Get<ClientActions>();
            var largeDelays = 0;
            actions.OnLargePollingDelay += (sender, e) => largeDelays++;
            var delayTill = DateTime.UtcNow.AddDays(10);

            Queue(new CVAction { ActionID = 7, ActionData = new PollingIntervalData(90000) }, new CVAction { ActionID = 1, ActionData = new DelayPollingData(delayTill) });
            Assert.False(actions.GetAndPerformClientActions());
            Assert.Equal(90000, client.ClientPollingInterval);
            Assert.Equal(delayTill, client.ClientPollingDelayTill.ToUniversalTime(), TimeSpan.FromSeconds(1));
            Assert.Equal(1, largeDelays);
            Assert.Equal("Completed", StatusOf(1));

            Queue(new CVAction { ActionID = 7, ActionData = new PollingIntervalData(60000) });
            Assert.True(actions.GetAndPerformClientActions());

            Queue(new CVAction { ActionID = 99, ActionDescription = "Unknown" });
            Assert.False(actions.GetAndPerformClientActions());
            Assert.Equal("Failed", StatusOf(99));
        }
    }
}
