/*
 * Base for every persisted store. Each subclass names its folder, file name and encryption flag,
 * and SaveDataToFile hands the object to PersistedClientData.UpdateStoreData.
 */
using BravoTro.MigrationAssistant.Common.Constants;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects
{
    /// <summary>
    /// The KnownType list lets the data contract serializer accept these six subclasses where a
    /// StoreData is expected; a new subclass needs its own entry.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(SKUserData))]
    [KnownType(typeof(ServiceActivityData))]
    [KnownType(typeof(ClientMigrationData))]
    [KnownType(typeof(ClientStateData))]
    [KnownType(typeof(PCData))]
    [KnownType(typeof(EmailData))]
    public abstract class StoreData
    {
        public abstract string FileName { get; }
        public abstract string Folder { get; }
        public abstract bool IsEncrypted { get; }

        public virtual bool IsSystemFile { get { return false; } }

        public string FilePath
        {
            // Joined with a forward slash, so folder F and file N give "F/N". UpdateStoreData uses
            // this only in its log message.
            get { return string.Format("{0}/{1}", Folder, FileName); }
        }

        private ExtensionDataObject extensionDataObject_value = null;

        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataObject_value; }
            set
            {
                extensionDataObject_value = value;
            }
        }
        public void SaveDataToFile()
        {
            PersistedClientData.UpdateStoreData(this);
        }
    }

}
