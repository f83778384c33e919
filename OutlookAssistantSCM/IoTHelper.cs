/*
 * Persists an OutlookAssistantSCMState as JSON in a file under the user's app data folder.
 * ReadIoTClientState returns null when the file is absent or cannot be deserialized, and logs the
 * exception in the second case. SaveIoTClientState stamps the current UTC time and then, if a file
 * exists, reads it back and keeps the stored registration date when the stored state is
 * registered. It then waits two seconds and overwrites the file. Both methods take the same static
 * lock, and Save reads while already holding it.
 */
using Newtonsoft.Json;
using OutlookAssistantSCM.Model;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Storage;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace OutlookAssistantSCM
{
    public class IoTHelper
    {
        /// <summary>
        /// This lock serializes reads and the read-merge-write sequence of saves across threads of
        /// this process only; it does not coordinate with other processes.
        /// </summary>
        private static object objLock = new object();
        public static OutlookAssistantSCMState ReadIoTClientState()
        {
            lock (objLock)
            {
                // This stays null when the file is missing or when opening or deserializing
                // throws.
                OutlookAssistantSCMState iotState = null;

                try
                {
                    if (IoTClientStateDataFileExists())
                    {
                        using (StreamReader file = File.OpenText(IoTClientStateDataFilePath))
                        {
                            JsonSerializer serializer = new JsonSerializer();
                            iotState = (OutlookAssistantSCMState)serializer.Deserialize(file, typeof(OutlookAssistantSCM.Model.OutlookAssistantSCMState));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is swallowed, so callers see the same null as for a missing
                    // file.
                    ClientAppLogging.LogExceptionStack("Could not read SCM app client state", ex, TraceEventType.Error);
                }

                return iotState;
            }
        }

        public static void SaveIoTClientState(OutlookAssistantSCMState iotClientState)
        {
            lock (objLock)
            {
                try
                {
                    // Registered now, unless the stored state keeps an earlier registration date.
                    iotClientState.RegisterDateUtc = DateTime.UtcNow;
                    //In case there is an instance of OAS running (as a service but a different user, we need to check the state is still accurate)
                    if (IoTClientStateDataFileExists())
                    {
                        // This merge calls ReadIoTClientState, which locks objLock again; C# locks
                        // are reentrant on the owning thread, so this does not deadlock.
                        MergeOldState(iotClientState);
                    }

                    //Fix intermittent error - file being used by process bc too soon writing after potential merge
                    Thread.Sleep(2000);

                    // File.CreateText truncates any existing file, so the merged object fully
                    // replaces the stored one.
                    using (StreamWriter file = File.CreateText(IoTClientStateDataFilePath))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Serialize(file, iotClientState);
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.LogExceptionStack("Could not read SCM app client state", ex, TraceEventType.Error);
                }
            }
        }

        private static void MergeOldState(OutlookAssistantSCMState iotClientState)
        {
            OutlookAssistantSCMState saveDate = ReadIoTClientState();

            // If the stored state is registered with date D, the new state keeps D instead of now.
            // If the stored state is unregistered or unreadable (null), the new state keeps the
            // current UTC time.
            if (saveDate != null && saveDate.IsRegistered)
            {
                iotClientState.RegisterDateUtc = saveDate.RegisterDateUtc;
            }
        }

        private static string IoTClientStateDataFilePath
        {
            get
            {
                // The path is built with a literal backslash separator between the folder and the
                // file name.
                return string.Format("{0}\\{1}", StorageHelper.GetUserAppDataFolder, ApplicationConstants.LocalFiles.IoTClientStateFile.FileName);
            }
        }

        public static bool IoTClientStateDataFileExists()
        {
            return StorageHelper.FileExists(IoTClientStateDataFilePath);
        }
    }
}
