using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using AsyncPipes;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.CVService;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using MigrationWebService;
using Ninject;
using Xunit;
using Pipe = BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.Pipe;

namespace Tests
{
    /// <summary>
    /// BravoTro.MigrationAssistant.CVService's service as Program.Main builds it, against the web-service stand-in, with the test as
    /// the client on the service pipe.
    /// </summary>
    [Collection("Persisted client data")]
    public class ServiceProgramTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer server;

        public ServiceProgramTests(StandInServer server)
        {
            this.server = server;
        }

        private string ServiceActionStatus()
        {
            return DataFile.Load(server.dataFile).Actions.Single(a => a.Kind == "Service").Status;
        }

        private static bool PipeConnects()
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", Pipe.Names.CommonClientServicePipe))
                {
                    pipe.Connect(200);
                }
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        [Fact]
        public void TheServicePollsForTheUserTheClientNamesTakesItsHandshakeAndClosesThePipeOnStop()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ServiceProgramTests-" + Guid.NewGuid().ToString("N"));
            ApplicationConstants.SystemFolders.CYDATIAAppDataFolder = ApplicationConstants.SystemFolders.CYDATIAServiceDataFolder = folder;
            StorageHelper._UserDataFolder = StorageHelper._SystemDataFolder = folder;
            var interval = AppSettings.DefaultServicePollingIntervalInMilliseconds;
            AppSettings.DefaultServicePollingIntervalInMilliseconds = 500;
            var kernel = NinjectKernelConfig.GenerateKernel();
            kernel.Get<IClientOperations>().RegisterUser("alice@example.com", "Secret-123", "machine-sp", "alice");
            var user = PersistedClientData.GetUserData();
            var service = kernel.Get<BravoTroService>();
            var received = new ConcurrentQueue<string>();
            var before = DateTime.UtcNow;

            service.Start(new string[0]);
            try
            {
                using (var client = new NamedPipeStreamClient(Pipe.Names.CommonClientServicePipe))
                {
                    client.MessageReceived += (s, e) => received.Enqueue(((ActionMessage)MessageSerializers.DeserializeMessage(e.Message)).Action);
                    client.SendMessage(Pipe.Targets.Client, Pipe.Targets.Service, Pipe.CommandToService.Handshake, true.ToString());
                    client.SendMessage(Pipe.Targets.Client, Pipe.Targets.Service, Pipe.CommandToService.StartServicePollingForUser,
                        StorageHelper.SerializeData(new SKUserData { WindowsUser = "alice", BravoTroUserName = user.BravoTroUserName, UserToken = user.UserToken, PCToken = user.PCToken }));

                    // The stand-in's pending service action for alice (2, inventory) is fetched,
                    // performed and reported; then the client is asked to start the SCM for her.
                    Assert.True(SpinWait.SpinUntil(() => ServiceActionStatus() == "Completed", 60000));
                    Assert.Contains(DataFile.Load(server.dataFile).Posts, p => p.Operation == "PostComputerInventory");
                    Assert.True(SpinWait.SpinUntil(() => received.Contains(Pipe.CommandToClient.OutlookAssistantSCM), 20000));
                    Assert.True(kernel.Get<IServiceOperations>().clientHandshakeTime >= before);
                }
            }
            finally
            {
                service.Stop();
                AppSettings.DefaultServicePollingIntervalInMilliseconds = interval;
            }

            // Under Mono a listener blocked in accept may still take one connection as it closes.
            Assert.True(SpinWait.SpinUntil(() => !PipeConnects(), 5000));
        }
    }
}
