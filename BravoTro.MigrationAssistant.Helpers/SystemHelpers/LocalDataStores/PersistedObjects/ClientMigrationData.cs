/*
 * Holds one user's migration settings and scheduled migration date as a persisted store in the
 * per-user app data folder. The store is encrypted only when both the file's Encrypt constant and
 * AppSettings.EncryptData are true. Settings come in either from a saved copy
 * (CopyClientMigrationDataFromFileData) or from newly received settings (UpdateMigrationData).
 * Both copy into the existing MigrationSettings object instead of replacing it.
 */
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects
{
    [DataContract(Namespace = "")]
    public class ClientMigrationData : StoreData
    {
        [DataMember]
        public string WindowsID;
        [DataMember]
        public Guid PCToken;
        [DataMember]
        public DateTime MigrationDate;

        public static bool Encrypted { get { return ApplicationConstants.LocalFiles.ClientMigrationDataXMLFile.Encrypt && AppSettings.EncryptData; } }

        /// <summary>
        /// The migration settings.
        /// </summary>
        [DataMember]
        public UserMigrationSettings MigrationSettings
        {
            get; set;
        }


        public override string FileName { get { return ApplicationConstants.LocalFiles.ClientMigrationDataXMLFile.FileName; } }
        public override string Folder { get { return StorageHelper.GetUserAppDataFolder; } }


        /// <summary>
        /// Initialize the Local Migration Data object
        /// </summary>
        public ClientMigrationData()
        {
            // Created here so the two update methods can call CopyFromData on it without a null
            // check.
            MigrationSettings = new UserMigrationSettings();
            MigrationDate = DateTime.MinValue;
        }

        public override bool IsEncrypted
        {
            get { return Encrypted; }
        }

        /// <summary>
        /// Local references are copied from the file.
        /// </summary>
        /// <param name="migrationData"></param>
        public void CopyClientMigrationDataFromFileData(ClientMigrationData migrationData)
        {
            // Only the date and the settings are taken; WindowsID and PCToken keep this object's
            // values. A null MigrationSettings in the source leaves the current settings
            // untouched.
            MigrationDate = migrationData.MigrationDate;
            var settingsFileData = migrationData.MigrationSettings;
            if (settingsFileData != null)
                MigrationSettings.CopyFromData(settingsFileData, null);

        }

        public void UpdateMigrationData(UserMigrationSettings newSettings, MigrationStoreCollection migrationStoreCollection = null)
        {
            // Unlike the file copy, which passes null, this passes the caller's store collection
            // through to CopyFromData.
            MigrationSettings.CopyFromData(newSettings, migrationStoreCollection);
            var configuration = newSettings.ConfigurationSettings;
            if (configuration != null)
            {
                // Without ConfigurationSettings the previous MigrationDate stays, so a date set
                // earlier survives an update whose configuration is null.
                MigrationDate = configuration.ScheduledMigrationDate;
            }
        }
    }
}
