using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// BravoTro.MigrationAssistant.Helpers: the persisted client data, the log files and the registry.
    /// The data store is pointed at a folder of its own, as the store's folders are settings.
    /// </summary>
    [Collection("Persisted client data")]
    public class HelpersTests
    {
        static HelpersTests()
        {
            var folder = Path.Combine(Path.GetTempPath(), "HelpersTests-" + Guid.NewGuid().ToString("N"));
            ApplicationConstants.SystemFolders.CYDATIAAppDataFolder = folder;
            StorageHelper._UserDataFolder = folder;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheStoreSavesAndReadsBackUserStateAndMigrationData(bool encrypted)
        {
            ApplicationConstants.LocalFiles.SKUserDataXMLFile.Encrypt = encrypted;
            ApplicationConstants.LocalFiles.ClientStateDataXMLFile.Encrypt = encrypted;
            ApplicationConstants.LocalFiles.ClientMigrationDataXMLFile.Encrypt = encrypted;
            var userToken = Guid.NewGuid();
            new SKUserData { BravoTroUserName = "ann@example.com", UserToken = userToken }.SaveDataToFile();
            new ClientStateData { ProfileToMigrate = "Outlook", ProfileCreation = ClientStateData.ActionState.Done }.SaveDataToFile();
            var migrationDate = new DateTime(2026, 12, 24, 8, 0, 0, DateTimeKind.Utc);
            new ClientMigrationData { MigrationDate = migrationDate }.SaveDataToFile();

            var userFile = File.ReadAllText(Path.Combine(StorageHelper.GetUserAppDataFolder, "skuserdata.xml"));
            Assert.Equal(encrypted, !userFile.Contains("ann@example.com"));
            var user = PersistedClientData.GetUserData();
            Assert.Equal("ann@example.com", user.BravoTroUserName);
            Assert.Equal(userToken, user.UserToken);
            var state = PersistedClientData.GetClientStateData();
            Assert.Equal("Outlook", state.ProfileToMigrate);
            Assert.Equal(ClientStateData.ActionState.Completed, state.ProfileCreation);
            Assert.Equal(migrationDate, PersistedClientData.GetClientMigrationData().MigrationDate);
        }

        [Fact]
        public void AMissingFileGivesTheDefaultAndAnUnreadableOneIsReplaced()
        {
            var stateFile = Path.Combine(StorageHelper.GetUserAppDataFolder, "clientstatedata.xml");
            Directory.CreateDirectory(StorageHelper.GetUserAppDataFolder);
            File.Delete(stateFile);
            Assert.Null(PersistedClientData.GetClientStateData().ProfileToMigrate);

            File.WriteAllText(stateFile, "not the data");
            Assert.Null(PersistedClientData.GetClientStateData().ProfileToMigrate);
            Assert.False(File.Exists(stateFile));
        }

        [Fact]
        public void LogLinesCarryThreadAndTimeAndTheFileWrapsAtItsCap()
        {
            var logFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            LoggingHelper.LoggingTS = new TraceSource("BravoTro", SourceLevels.All);
            LoggingHelper.LoggingTS.Listeners.Add(new CircularTraceListener(logFile, "BravoTroTrace", 1));

            LoggingHelper.Log("first line");
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Matches(@"^BravoTro Verbose: 0 :  \| TH \d{5} \| TS \d\d-\d\d-\d\d \d\d:\d\d:\d\d \| first line", reader.ReadToEnd());
            }

            for (int i = 0; i < 40; i++)
            {
                LoggingHelper.Log("line " + i);
            }
            LoggingHelper.LoggingTS.Close();
            var text = File.ReadAllText(logFile);
            Assert.True(new FileInfo(logFile).Length <= 1024);
            Assert.Contains("line 39", text);
            Assert.DoesNotContain("first line", text);
        }

        [Fact]
        public void RegistryHelperReadsBackWhatItWroteAndRestoresTheBackup()
        {
            var keyPath = @"Software\BravoTroTests\" + Guid.NewGuid().ToString("N");
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue("Kept", "old");
                var set = new RegistryList
                {
                    new RegistryEntry { key = key, ValueName = "Kept", NewValue = "new" },
                    new RegistryEntry { key = key, ValueName = "Added", NewValue = "1" }
                };
                var sb = new StringBuilder();

                Assert.True(RegistryHelper.SetRegistryKeysAndBackupCurrentValues(set, sb));
                // A second run keeps the backups of the first.
                Assert.True(RegistryHelper.SetRegistryKeysAndBackupCurrentValues(set, sb));
                Assert.Equal("new", RegistryHelper.GetValueForKey(RegistryHelper.CurrentUserRegistryKey(), keyPath, "Kept"));
                Assert.Equal("1", RegistryHelper.GetValueForKey(RegistryHelper.CurrentUserRegistryKey(), keyPath, "Added"));

                Assert.True(RegistryHelper.ResetRegistryKeysFromBackupEntries(set, sb));
                Assert.Equal("old", key.GetValue("Kept"));
                Assert.Null(key.GetValue("Added"));
            }
            Registry.CurrentUser.DeleteSubKeyTree(keyPath);
        }
    }
}
