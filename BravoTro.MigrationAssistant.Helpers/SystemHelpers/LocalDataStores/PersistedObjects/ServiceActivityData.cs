/*
 * Holds machine-wide service state in the system app data folder: a queue of CVAction items, the
 * installed MSI path, the current polling interval and a UserSpecificDelayPollTill time. It
 * defines no constructor, so a new instance has a null ActionQueue.
 */
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects
{
    [DataContract(Namespace = "")]
    public class ServiceActivityData : StoreData
    {
        public static bool Encrypted { get { return ApplicationConstants.LocalFiles.ServiceActivityDataXMLFile.Encrypt && AppSettings.EncryptData; } }

        [DataMember]
        public Queue<CVAction> ActionQueue { get; set; }

        [DataMember]
        public string InstalledMSIPath;


        [DataMember]
        public double CurrentPollingInterval;
        [DataMember]
        public DateTime UserSpecificDelayPollTill;

        public override string FileName { get { return ApplicationConstants.LocalFiles.ServiceActivityDataXMLFile.FileName; } }
        public override string Folder { get { return StorageHelper.GetSystemAppDataFolder; } }

        /// <summary>
        /// Although this store sits in the system folder, it does not override IsSystemFile, so
        /// saves pass false for it.
        /// </summary>
        public override bool IsEncrypted
        {
            get { return Encrypted; }
        }

    }
}
