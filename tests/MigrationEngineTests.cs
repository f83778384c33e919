using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Automation;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using GALLANIX.Common.Types;
using MigrationEngine;
using MigrationEngine.Arguments;
using Ninject;
using Redemption;
using Xunit;

namespace Tests
{
    /// <summary>
    /// An Outlook laid out under a temp OUTLOOK_STANDIN_ROOT, with the client's per-user files in its
    /// DataHome (the LocalApplicationData a helper process is given): the default profile "Outlook"
    /// with the PST stores "Personal Folders" (a mail, a contact, an appointment, a category) and
    /// "Archive" (an invitation mail), the profile "Office 365" with the Exchange mailbox of
    /// ann@contoso.com, and one the tool made.
    /// </summary>
    public sealed class StandInOutlook : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "StandInOutlook-" + Guid.NewGuid().ToString("N"));

        public StandInOutlook()
        {
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_ROOT", Root);
            ApplicationConstants.SystemFolders.CYDATIAAppDataFolder = StorageHelper._UserDataFolder = Path.Combine(DataHome, "BravoTro", "OutlookAssistant");
            Lay("profiles/Outlook/profile.json", "{ 'Default': true, 'Services': [ " + Pst("Personal Folders", "SRC") + ", " + Pst("Archive", "ARC") + " ] }");
            Lay("stores/SRC/store.json", "{ 'Name': 'Personal Folders', 'Kind': 'skPstUnicode', 'PstPath': 'ann.pst', 'Categories': [ { 'Name': 'Travel' } ] }");
            Folder("SRC", "Inbox", "olFolderInbox", "IPM.Note", "{ 'MessageClass': 'IPM.Note', 'Subject': 'Quarterly report', 'Body': 'Figures attached' }");
            Folder("SRC", "Contacts", "olFolderContacts", "IPM.Contact", "{ 'MessageClass': 'IPM.Contact', 'FullName': 'Bob Stone' }");
            Folder("SRC", "Calendar", "olFolderCalendar", "IPM.Appointment", "{ 'MessageClass': 'IPM.Appointment', 'Subject': 'Dentist', 'Start': '2026-12-01T09:00:00' }");
            Lay("stores/ARC/store.json", "{ 'Name': 'Archive', 'Kind': 'skPstUnicode', 'PstPath': 'archive.pst' }");
            Folder("ARC", "Inbox", "olFolderInbox", "IPM.Note", "{ 'MessageClass': 'IPM.Note', 'Subject': 'Ann Still Needs Some of Your User Information', 'ReceivedTime': '2026-12-01T08:00:00' }");
            Lay("profiles/Office 365/profile.json", "{ 'Services': [ { 'ServiceName': 'MSEMS', 'DisplayName': 'ann@contoso.com', 'StoreId': 'DST', 'Providers': [ { 'ResourceType': 33 } ] } ] }");
            Lay("profiles/O365_ann/profile.json", "{ }");
            Lay("stores/DST/store.json", "{ 'Name': 'Mailbox - Ann', 'Kind': 'skPrimaryExchangeMailbox' }");
            Folder("DST", "Inbox", "olFolderInbox", "IPM.Note");
            Folder("DST", "Contacts", "olFolderContacts", "IPM.Contact");
            Folder("DST", "Calendar", "olFolderCalendar", "IPM.Appointment");
        }

        public string DataHome => Path.Combine(Root, "data");

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        private static string Pst(string name, string store)
        {
            return "{ 'ServiceName': 'MSUPST MS', 'DisplayName': '" + name + "', 'StoreId': '" + store + "', 'Providers': [ { 'ResourceType': 33 } ] }";
        }

        public void Lay(string path, string json)
        {
            path = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json.Replace('\'', '"'));
        }

        private void Folder(string store, string name, string defaultFolder, string messageClass, string item = null)
        {
            string folder = "stores/" + store + "/folders/Top of Information Store/" + name + "/";
            Lay(folder + "folder.json", "{ 'DefaultFolder': '" + defaultFolder + "', 'DefaultMessageClass': '" + messageClass + "' }");
            if (item != null)
                Lay(folder + "item.json", item);
        }

        /// <summary>
        /// The size of the source store's items, as the engine reckons it.
        /// </summary>
        public long SourceStoreSize => Directory.GetFiles(Path.Combine(Root, "stores/SRC"), "item.json", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

        /// <summary>
        /// The client's migration settings (clientmigrationdata.xml): the scopes of "Personal Folders",
        /// encrypted as a helper process reads it.
        /// </summary>
        public void Settings(string sourceProfile, string destinationProfile = "Office 365")
        {
            ApplicationConstants.LocalFiles.ClientMigrationDataXMLFile.Encrypt = true;
            var store = new MigrationStore { StoreID = "Personal Folders", Scopes = { "Mail", "Contacts", "Calendar", "Categories" } };
            var settings = new ConfigurationSettings { ProfileName = destinationProfile, UserName365 = "ann@contoso.com", SourceProfileName = sourceProfile, SourceStoreName = "Personal Folders", StoreSettings = new MigrationStoreCollection { store } };
            new ClientMigrationData { MigrationSettings = new UserMigrationSettings { ConfigurationSettings = settings } }.SaveDataToFile();
        }

        /// <summary>
        /// The destination mailbox, the default store of "Office 365".
        /// </summary>
        public RDOStore Mailbox()
        {
            var session = RedemptionLoader.new_RDOSession();
            session.Logon("Office 365");
            return session.Stores.DefaultStore;
        }
    }

    /// <summary>
    /// MigrationEngine: RedemptionEngine built as the MAPI helper builds it, from the kernel of its modules, on
    /// the stand-in Outlook.
    /// The engine reports to the web-service stand-in on the tests' WebServiceRoot.
    /// </summary>
    [Collection("Persisted client data")]
    public class MigrationEngineTests : IClassFixture<StandInServer>, IDisposable
    {
        private readonly StandInOutlook outlook = new StandInOutlook();
        private readonly RedemptionEngine engine;
        private readonly List<EventArgs> events = new List<EventArgs>();

        public MigrationEngineTests()
        {
            var kernel = new StandardKernel(
                new CYDATIA.Client.Events.NinjectModule(),
                new CYDATIA.Client.EventHandlers.NinjectModule(),
                new CYDATIA.Client.WindowsEventPublisher.NinjectModule(),
                new GALLANIX.RALDEZO.EventManagement.NinjectModule(),
                new BravoTro.MigrationAssistant.Helpers.NinjectModule(),
                new BravoTro.MigrationAssistant.ClientFramework.NinjectModule());
            engine = new RedemptionEngine(kernel.Get<IClientOperations>(), kernel.Get<IAutomationHelper>(), kernel.Get<ISharedOperations>(), kernel.Get<IDialogSearchHelper>(), null);
            engine.OnUpdate += (s, e) => events.Add(e);
            engine.OnMilestone += (s, e) => events.Add(e);
            engine.OnError += (s, e) => events.Add(e);
            engine.OnMigrationComplete += (s, e) => events.Add(e);
        }

        public void Dispose()
        {
            outlook.Dispose();
        }

        private DetailedResults Migrate(string sourceProfile)
        {
            outlook.Settings(sourceProfile);
            return engine.PerformMigrationScopes(new DetailedResults());
        }

        [Fact]
        public void AnInvitationIsFoundInTheStoreThatHoldsItWhenItCameInTime()
        {
            Assert.True(engine.IsBravoTroInvitationInProfile("Outlook", new DateTime(2026, 11, 1), out string store));
            Assert.StartsWith("Archive", store);
            Assert.False(engine.IsBravoTroInvitationInProfile("Outlook", new DateTime(2026, 12, 2), out store));
        }

        [Fact]
        public void OnlyAProfileWithAnExchangeServiceIsAValidDestination()
        {
            string reason = null;
            outlook.Settings("Outlook");
            Assert.True(engine.ValidateDestinationProfile(ref reason), reason);

            outlook.Settings("Outlook", "Outlook");
            Assert.False(engine.ValidateDestinationProfile(ref reason));
            Assert.Contains("no Exchange service", reason);
            outlook.Settings("Outlook", "Gone");
            Assert.False(engine.ValidateDestinationProfile(ref reason));
            Assert.Contains("cannot be opened", reason);
        }

        [Fact]
        public void AMissingSourceProfileFailsTheDataScopesWithoutACrash()
        {
            var results = Migrate("Gone");

            Assert.All(new[] { "Mail", "Contacts", "Calendar" }, scope => Assert.Equal("Failed", results.value(scope)));
            Assert.Equal("Ignored", results.value("Categories"));
            Assert.Equal(0, Directory.GetFiles(Path.Combine(outlook.Root, "stores/DST"), "*.json", SearchOption.AllDirectories).Count(f => !f.EndsWith("folder.json") && !f.EndsWith("store.json")));
            Assert.IsType<CompletedArgs>(events.Last());
        }

        [Fact]
        public void AMigrationWithoutStoreSettingsFailsOnlyTheScopesWithoutAStatus()
        {
            ApplicationConstants.LocalFiles.ClientMigrationDataXMLFile.Encrypt = true;
            new ClientMigrationData { MigrationSettings = new UserMigrationSettings { ConfigurationSettings = new ConfigurationSettings { ProfileName = "Office 365" } } }.SaveDataToFile();
            var results = new DetailedResults();
            results.AddOrUpdate("Mail", "Completed");

            engine.PerformMigrationScopes(results);

            Assert.Equal("Completed", results.value("Mail"));
            Assert.Equal("Failed", results.value("Contacts"));
        }

        [Fact]
        public void AProfileCopiedFromOneWithoutExchangeGetsAnExchangeService()
        {
            Assert.True(engine.CreateProfile("O365_copy_ann", "ann@contoso.com", "pw", "ann@contoso.com", "server", "proxy", "cert", false, false, "Outlook", out string reason), reason);
            outlook.Settings("Outlook", "O365_copy_ann");
            Assert.True(engine.ValidateDestinationProfile(ref reason), reason);
        }

        [Fact]
        public void ACategoryTheMailboxHasAlreadyFailsTheScopeWhileTheOthersAreCopied()
        {
            outlook.Lay("stores/SRC/store.json", "{ 'Name': 'Personal Folders', 'Kind': 'skPstUnicode', 'PstPath': 'ann.pst', 'Categories': [ { 'Name': 'Travel' }, { 'Name': 'Work' } ] }");
            outlook.Lay("stores/DST/store.json", "{ 'Name': 'Mailbox - Ann', 'Kind': 'skPrimaryExchangeMailbox', 'Categories': [ { 'Name': 'Travel' } ] }");

            var results = Migrate("Outlook");

            Assert.Equal("Failed", results.value("Categories"));
            Assert.Contains("Work", File.ReadAllText(Path.Combine(outlook.Root, "stores/DST/store.json")));
        }
    }
}
