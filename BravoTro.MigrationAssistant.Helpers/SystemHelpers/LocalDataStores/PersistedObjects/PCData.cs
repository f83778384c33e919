/*
 * Holds machine-wide data in the system app data folder: a PC inventory, a device token and a
 * DelayPollTill time. It is the one store type here that reports IsSystemFile as true.
 */
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects
{
    [DataContract(Namespace = "")]
    public class PCData : StoreData
    {
        [DataMember]
        public PCInventory PCInventory;

        [DataMember]
        public string EquipmentToken;

        [DataMember]
        public DateTime DelayPollTill;


        public static bool Encrypted { get { return ApplicationConstants.LocalFiles.PCDataXMLFile.Encrypt && AppSettings.EncryptData; } }


        public override string FileName { get { return ApplicationConstants.LocalFiles.PCDataXMLFile.FileName; } }
        public override string Folder { get { return StorageHelper.GetSystemAppDataFolder; } }


        /// <summary>
        /// Initialize the PCData object
        /// </summary>
        public PCData(string UniqueDeviceToken)
        {
            // There is no parameterless constructor, so any code creating a PCData must supply the
            // token. GetPCData builds one from the machine name and processor ID.
            PCInventory = new PCInventory();
            EquipmentToken = UniqueDeviceToken;
        }

        public override bool IsEncrypted
        {
            get { return Encrypted; }
        }

        /// <summary>
        /// UpdateStoreData passes this to StorageHelper.CreateUpdateDataFile as its last argument.
        /// </summary>
        public override bool IsSystemFile
        {
            get { return true; }
        }
    }
}
