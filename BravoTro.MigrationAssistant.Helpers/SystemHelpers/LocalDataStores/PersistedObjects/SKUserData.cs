/*
 * Holds one user's account identity for the client: login name and password, user and PC tokens,
 * Windows user, SID, and profile and app data paths. It also keeps an IoT SAS token and the time
 * it was last requested. It is a per-user persisted store, encrypted only when the file's Encrypt
 * constant and AppSettings.EncryptData are both true.
 */
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects
{
    [DataContract(Namespace = "")]
    public class SKUserData : StoreData
    {
        public static bool Encrypted { get { return ApplicationConstants.LocalFiles.SKUserDataXMLFile.Encrypt && AppSettings.EncryptData; } }


        [DataMember]
        public string BravoTroUserName { get; set; }

        [DataMember]
        public string BravoTroPassword { get; set; }

        [DataMember]
        public Guid UserToken { get; set; }

        [DataMember]
        public Guid PCToken { get; set; }

        [DataMember]
        public string WindowsUser { get; set; }

        [DataMember]
        public string SID { get; set; }

        [DataMember]
        public string ProfilePath { get; set; }

        [DataMember]
        public string AppDataFolderPath { get; set; }

        [DataMember]
        public string IoTSasToken { get; set; }

        [DataMember]
        public DateTime IoTSasTokenLastRequestedUtc { get; set; }

        public override string FileName { get { return ApplicationConstants.LocalFiles.SKUserDataXMLFile.FileName; } }
        public override string Folder { get { return StorageHelper.GetUserAppDataFolder; } }


        /// <summary>
        /// Initialize the UserData object
        /// </summary>
        public SKUserData()
        {
            // Strings start empty rather than null, and the tokens start as Guid.Empty. SID,
            // ProfilePath and AppDataFolderPath are not set here and stay null.
            BravoTroUserName = string.Empty;
            BravoTroPassword = string.Empty;
            PCToken = Guid.Empty;
            UserToken = Guid.Empty;
            WindowsUser = string.Empty;
            IoTSasToken = string.Empty;
            IoTSasTokenLastRequestedUtc = DateTime.MinValue;
        }

        public override bool IsEncrypted
        {
            get { return Encrypted; }
        }
    }
}
