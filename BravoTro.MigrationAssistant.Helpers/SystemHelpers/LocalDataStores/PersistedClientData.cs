/*
 * Loads and saves the client's local data stores, each a StoreData subclass kept as a file in
 * either the system or the per-user app data folder. Saving goes through UpdateStoreData, which
 * hands the object's own folder, file name, encryption flag and system-file flag to StorageHelper.
 * Each Get method reads one store from a fixed path; when the file can't be read it logs a warning
 * and returns a new default object instead of null. Every read and write takes the same static
 * lock, so within one process no two of them overlap, even across different files. The Exists
 * checks take no lock.
 */
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using System;
using System.Diagnostics;

namespace BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores
{
    public class PersistedClientData
    {
        /// <summary>
        /// Reached from StoreData.SaveDataToFile. The log message uses the object's FilePath, while
        /// the write itself gets Folder and FileName as separate arguments.
        /// </summary>
        public static void UpdateStoreData(StoreData data)
        {
            // This is the one lock shared with every Get method below, so a save can't run while
            // any store is being read.
            lock (lockReadWrite)
            {
                ClientAppLogging.Log(string.Format("Save '{0}' at: '{1}'", data.FileName, data.FilePath), TraceEventType.Verbose);
                StorageHelper.CreateUpdateDataFile(data, data.Folder, data.FileName, data.IsEncrypted, data.IsSystemFile);
            }
        }

        #region ServiceActivity

        /// <summary>
        /// Built from the system app data folder joined with a backslash. GetServiceActivityData
        /// and ServiceActivityDataFileExists both go through it, so they look at the same file.
        /// </summary>
        private static string ServiceActivityDataFilePath
        {
            get { return string.Format("{0}\\{1}", StorageHelper.GetSystemAppDataFolder, ApplicationConstants.LocalFiles.ServiceActivityDataXMLFile.FileName); }
        }

        public static bool ServiceActivityDataFileExists()
        {
            return StorageHelper.FileExists(ServiceActivityDataFilePath);
        }

        /// <summary>
        /// Returns the stored object or, if the read yields null, a new one. The fallback is not
        /// written back, so the file stays missing until a caller saves it.
        /// </summary>
        public static ServiceActivityData GetServiceActivityData()
        {
            lock (lockReadWrite)
            {
                // The system-folder stores pass true as the last argument, here and in GetPCData.
                // The user-folder stores below pass false.
                var data = StorageHelper.GetStoreDataFromFile<ServiceActivityData>(ServiceActivityDataFilePath, ServiceActivityData.Encrypted, true);
                if (data == null)
                {
                    ClientAppLogging.Log(string.Format("ServiceActivityData file '{0}' could not be read.", ServiceActivityDataFilePath), TraceEventType.Warning);
                    ClientAppLogging.Log("Return empty ServiceActivityData", TraceEventType.Warning);

                    // Only UserSpecificDelayPollTill is set. ActionQueue, InstalledMSIPath and
                    // CurrentPollingInterval keep their defaults, so ActionQueue is null here and
                    // callers must allow for that.
                    data = new ServiceActivityData
                    {
                        UserSpecificDelayPollTill = DateTime.MinValue,
                    };
                }
                return data;
            }
        }
        #endregion

        #region PC
        private static string PCDataFilePath
        {
            get { return string.Format("{0}\\{1}", StorageHelper.GetSystemAppDataFolder, ApplicationConstants.LocalFiles.PCDataXMLFile.FileName); }
        }

        public static bool PCDataFileExists()
        {
            return StorageHelper.FileExists(PCDataFilePath);
        }

        public static PCData GetPCData()
        {
            lock (lockReadWrite)
            {
                var data = StorageHelper.GetStoreDataFromFile<PCData>(PCDataFilePath, PCData.Encrypted, true);
                if (data == null)
                {
                    ClientAppLogging.Log(string.Format("PCData file '{0}' could not be read.", PCDataFilePath), TraceEventType.Warning);
                    ClientAppLogging.Log("Return empty PCData", TraceEventType.Warning);

                    // The fallback needs a device token because PCData has no parameterless
                    // constructor. The token is the machine name, an underscore and the CPU's
                    // processor ID; for example, machine DESK7 gives "DESK7_" followed by that ID.
                    CPUInfo cpuInfo = MachineHelper.CPUInfo;
                    data = new PCData(Environment.MachineName + "_" + cpuInfo.ProcessorID);
                }

                return data;
            }
        }

        #endregion

        #region Email

        /// <summary>
        /// The email, user, migration and state stores live in the per-user app data folder, unlike
        /// the two stores above.
        /// </summary>
        private static string EmailDataFilePath
        {
            get { return string.Format("{0}\\{1}", StorageHelper.GetUserAppDataFolder, ApplicationConstants.LocalFiles.EmailProfilesDataXMLFile.FileName); }
        }

        public static bool EmailDataFileExists()
        {
            return StorageHelper.FileExists(EmailDataFilePath);
        }

        public static EmailData GetEmailData()
        {
            lock (lockReadWrite)
            {
                // When this read fails, only a generic warning is logged, without the path.
                var data = StorageHelper.GetStoreDataFromFile<EmailData>(EmailDataFilePath, EmailData.Encrypted, false);
                if (data == null)
                {
                    ClientAppLogging.Log("Return empty EmailData", TraceEventType.Warning);
                    // A new EmailData already has empty account and autocomplete collections, so
                    // callers can enumerate them without null checks.
                    data = new EmailData();
                }

                return data;
            }
        }

        #endregion Email

        #region UserData

        private static string UserDataFilePath
        {
            get { return string.Format("{0}\\{1}", StorageHelper.GetUserAppDataFolder, ApplicationConstants.LocalFiles.SKUserDataXMLFile.FileName); }
        }

        public static bool UserDataFileExists()
        {
            return StorageHelper.FileExists(UserDataFilePath);
        }

        public static SKUserData GetUserData()
        {
            lock (lockReadWrite)
            {
                var data = StorageHelper.GetStoreDataFromFile<SKUserData>(UserDataFilePath, SKUserData.Encrypted, false);
                if (data == null)
                {
                    ClientAppLogging.Log(string.Format("Create empty UserData object. The file '{0}' could not be read.", UserDataFilePath), TraceEventType.Warning);
                    // The fallback holds empty strings and Guid.Empty tokens rather than nulls for
                    // the name, password and token members.
                    data = new SKUserData();
                }

                return data;
            }
        }

        #endregion


        #region ClientMigrationData

        private static string ClientMigrationDataFilePath
        {
            get { return string.Format("{0}\\{1}", StorageHelper.GetUserAppDataFolder, ApplicationConstants.LocalFiles.ClientMigrationDataXMLFile.FileName); }
        }

        public static bool ClientMigrationDataFileExists()
        {
            return StorageHelper.FileExists(ClientMigrationDataFilePath);
        }

        public static ClientMigrationData GetClientMigrationData()
        {
            lock (lockReadWrite)
            {

                var data = StorageHelper.GetStoreDataFromFile<ClientMigrationData>(ClientMigrationDataFilePath, ClientMigrationData.Encrypted, false);
                if (data == null)
                {
                    ClientAppLogging.Log(string.Format("Create empty ClientMigrationData object. The file '{0}' could not be read.", ClientMigrationDataFilePath), TraceEventType.Warning);
                    // The fallback carries a non-null MigrationSettings and a MigrationDate of
                    // DateTime.MinValue.
                    data = new ClientMigrationData();
                }
                return data;
            }
        }
        #endregion

        #region ClientStateData

        private static string ClientStateDataFilePath
        {
            get { return string.Format("{0}\\{1}", StorageHelper.GetUserAppDataFolder, ApplicationConstants.LocalFiles.ClientStateDataXMLFile.FileName); }
        }

        public static bool ClientStateDataFileExists()
        {
            return StorageHelper.FileExists(ClientStateDataFilePath);
        }

        public static ClientStateData GetClientStateData()
        {
            lock (lockReadWrite)
            {
                var data = StorageHelper.GetStoreDataFromFile<ClientStateData>(ClientStateDataFilePath, ClientStateData.Encrypted, false);
                if (data == null)
                {
                    ClientAppLogging.Log(string.Format("Create empty ClientStateData object. The file '{0}' could not be read.", ClientStateDataFilePath), TraceEventType.Warning);
                    // In the fallback, UsersCompleted is null and every ActionState member is
                    // Pending, the enum's zero value.
                    data = new ClientStateData();
                }
                return data;
            }
        }
        #endregion

        /// <summary>
        /// Static, so it is shared by all callers in the process. A lock statement does not
        /// coordinate with other processes that use the same files.
        /// </summary>
        static object lockReadWrite = new object();
    }

}
