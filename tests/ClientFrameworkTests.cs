using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.WebServiceObjects;
using CYDATIA.Client.Events.Model;
using GALLANIX.RALDEZO.EventManagement;
using Microsoft.Win32;
using MigrationWebService;
using Ninject;
using Xunit;

namespace Tests
{
    /// <summary>
    /// BravoTro.MigrationAssistant.ClientFramework as its module binds it, against the web-service stand-in: registration, action reports,
    /// inventory, the IoT token, the service's action queue and registry actions, and the desktop
    /// state events.
    /// </summary>
    [Collection("Persisted client data")]
    public class ClientFrameworkTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer server;
        private readonly IKernel kernel;

        public class DesktopStatusRecorder : IEventHandler<CydatiaClientDesktopStatusAuditEvent>
        {
            public readonly List<CydatiaClientDesktopStatusAuditEvent> Handled = new List<CydatiaClientDesktopStatusAuditEvent>();

            public void HandleEvent(CydatiaClientDesktopStatusAuditEvent @event)
            {
                Handled.Add(@event);
            }
        }

        public ClientFrameworkTests(StandInServer server)
        {
            this.server = server;
            var folder = Path.Combine(Path.GetTempPath(), "ClientFrameworkTests-" + Guid.NewGuid().ToString("N"));
            ApplicationConstants.SystemFolders.CYDATIAAppDataFolder = ApplicationConstants.SystemFolders.CYDATIAServiceDataFolder = folder;
            StorageHelper._UserDataFolder = StorageHelper._SystemDataFolder = folder;
            kernel = new StandardKernel(new BravoTro.MigrationAssistant.ClientFramework.NinjectModule(), new BravoTro.MigrationAssistant.Helpers.NinjectModule(), new GALLANIX.RALDEZO.EventManagement.NinjectModule());
            kernel.Bind<IEventHandler, DesktopStatusRecorder>().To<DesktopStatusRecorder>().InSingletonScope();
        }

        private RegistrationResult Register(string password)
        {
            return kernel.Get<IClientOperations>().RegisterUser("alice@example.com", password, "machine-cf", "alice");
        }

        private void Queue(int id, ActionData data = null, bool userMustBeLoggedIn = false)
        {
            var queued = new DataFile.QueuedAction { For = "alice@example.com", Kind = "Service", Action = new CVAction { ActionID = id, ActionData = data, UserMustBeLoggedIn = userMustBeLoggedIn } };
            var file = DataFile.Load(server.dataFile);
            file.Actions.Add(queued);
            file.Save();
        }

        [Fact]
        public void RegisterUserStoresTokensAndSettingsAndAWrongPasswordGivesTheSignInFailureCode()
        {
            var wrong = Register("wrong");
            Assert.False(wrong.Successful);
            Assert.Equal(1001, wrong.Error.ErrorCode);

            var result = Register("Secret-123");

            Assert.True(result.Successful);
            var user = PersistedClientData.GetUserData();
            Assert.Equal("alice@example.com", user.BravoTroUserName);
            Assert.NotEqual(Guid.Empty, user.UserToken);
            Assert.NotEqual(Guid.Empty, user.PCToken);
            Assert.StartsWith("HostName=", user.IoTSasToken);
            Assert.Equal("Alice 365", PersistedClientData.GetClientMigrationData().MigrationSettings.ConfigurationSettings.ProfileName);
        }

        [Fact]
        public void AnOrganizationRegistrationForAnotherUserClearsTheStoredProfileChoice()
        {
            Register("Secret-123");
            var client = kernel.Get<IClientOperations>();
            client.ClientStateDataInMemory.ProfileToMigrate = "Outlook";
            client.ClientStateDataInMemory.StoreToMigrate = "Personal Folders";
            client.ClientStateDataInMemory.SaveDataToFile();

            Assert.True(client.RegisterOrganizationUser("ORG-7Q2X-5D", "carol", "machine-cf", "alice").Successful);

            Assert.Equal("", PersistedClientData.GetClientStateData().ProfileToMigrate);
        }

        [Fact]
        public void RegisterDllRunsRegsvr32Silently()
        {
            var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "regsvr32-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(bin, "regsvr32"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(bin, "regsvr32") + "\"").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                kernel.Get<IClientOperations>().RegisterDLL("Redemption64.DLL", true);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.Equal("/u /s Redemption64.DLL", File.ReadAllText(Path.Combine(bin, "args")).Trim());
            Directory.Delete(bin, true);
        }

        [Fact]
        public void AReportThatFailsIsQueuedAndSentLater()
        {
            var shared = kernel.Get<ISharedOperations>();
            var saved = File.ReadAllText(server.dataFile);
            server.WriteDataFile("not the data");

            Assert.False(shared.ReportCompletedAction(new CVAction { ActionID = 41, ActionDescription = "Forty-one" }, new ActionResult { Successful = true }, 5));

            server.WriteDataFile(saved);
            Assert.True(shared.SendPendingCompletedActionResults());
            Assert.Contains(DataFile.Load(server.dataFile).Posts, p => p.Operation == "ReportAction" && (int)p.Request["ActionID"] == 41);
            Assert.False(shared.SendPendingCompletedActionResults());
        }

        [Fact]
        public void SendPCInventoryPostsThisMachinesInventoryAndGetNewIoTTokenStoresTheToken()
        {
            Register("Secret-123");
            var client = kernel.Get<IClientOperations>();

            Assert.True(client.SendPCInventory().Successful);
            var posted = DataFile.Load(server.dataFile).Posts.Last(p => p.Operation == "PostComputerInventory");
            Assert.Equal(Environment.MachineName, (string)posted.Request["PCInventory"]["Image"]);

            var user = PersistedClientData.GetUserData();
            user.IoTSasToken = null;
            user.SaveDataToFile();
            var token = client.GetNewIoTToken(user);
            Assert.Contains("DeviceId=" + user.PCToken, token);
            Assert.Equal(token, PersistedClientData.GetUserData().IoTSasToken);
        }

        [Fact]
        public void TheServiceQueuesItsActionsPerformsThemInOrderDefersAUserActionAndClearsOnAction15()
        {
            Register("Secret-123");
            var user = PersistedClientData.GetUserData();
            var service = kernel.Get<IServiceOperations>();
            var queue = kernel.Get<IActionQueue>();
            service.CurrentUserToken = user.UserToken;
            service.CurrentPCToken = user.PCToken;
            service.PollingForWindowsUser = "alice";
            var delayTill = new DateTime(2026, 12, 30, 0, 0, 0, DateTimeKind.Utc);
            Queue(1, new DelayPollingData(delayTill));

            Assert.True(service.GetServiceActions(queue));
            Assert.Equal(2, queue.ActionThreadProcessing());

            Assert.Equal(delayTill, service.DelayPollingTill.ToUniversalTime());
            var done = DataFile.Load(server.dataFile).Actions.Where(a => a.Kind == "Service").ToList();
            Assert.Equal(new[] { 2, 1 }, done.OrderBy(a => a.Reported).Select(a => a.Action.ActionID));
            Assert.All(done, a => Assert.Equal("Completed", a.Status));

            service.PollingForWindowsUser = null;
            Queue(23, userMustBeLoggedIn: true);
            Assert.True(service.GetServiceActions(queue));
            Assert.Equal(0, queue.ActionThreadProcessing());
            Assert.Single(queue.serviceActivityDataInMemory.ActionQueue);

            queue.AddActions(new CVActions { Actions = new ActionCollection { new CVAction { ActionID = 15 } } });
            Assert.Empty(queue.serviceActivityDataInMemory.ActionQueue);
            Assert.Equal("Failed", DataFile.Load(server.dataFile).Actions.Single(a => a.Action.ActionID == 23).Status);
        }

        [Fact]
        public void TheServiceSetsAndResetsTheAutodiscoverKeysInTheUsersHive()
        {
            var sid = "S-1-5-21-" + Environment.TickCount;
            var hive = Registry.Users.CreateSubKey(sid);
            var service = kernel.Get<IServiceOperations>();
            service.CurrentSID = sid;
            string result = "";

            Assert.True(service.PerformServiceAction(new CVAction { ActionID = 26, ActionDescription = "Set Autodiscover Registry Keys" }));
            Assert.True(OfficeHelper.HaveAutodiscoverRegistryKeysBeenSet(hive, ref result));
            Assert.True(service.PerformServiceAction(new CVAction { ActionID = 27, ActionDescription = "Reset Autodiscover Registry Keys" }));
            Assert.False(OfficeHelper.HaveAutodiscoverRegistryKeysBeenSet(hive, ref result));
            Assert.Contains("reversed", result);
            Registry.Users.DeleteSubKeyTree(sid);
        }

        [Fact]
        public void TheDesktopStateTrackerDispatchesOnlyWhenAStateChanges()
        {
            var tracker = kernel.Get<IDesktopStateTracker>();
            var recorder = kernel.Get<DesktopStatusRecorder>();

            tracker.SetLockedState(true);
            tracker.SetLockedState(true);
            tracker.SetScreenSaverState(false);
            tracker.SetLoggedOnState(true);

            Assert.Equal(2, recorder.Handled.Count);
            Assert.True(recorder.Handled[1].IsLocked && recorder.Handled[1].IsLoggedOn && !recorder.Handled[1].IsScreenSaverActive);
        }
    }
}
