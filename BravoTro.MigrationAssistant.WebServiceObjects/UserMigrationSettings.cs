using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Defines the settings for the user's migration profile
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(MinVersionRequirements))]
    public class UserMigrationSettings : ReturnMessage
    {
        /// <summary>
        /// Initializes a new instance of the UserMigrationSettings class
        /// </summary>
        public UserMigrationSettings()
        {
            // These members are created only in the constructor; since deserialization skips
            // constructors, a received instance that lacks them has null members.
            this.PreReqs = new PreReqs();
            VersionRequirements = new MinVersionRequirements();
            this.ConfigurationSettings = new ConfigurationSettings();
        }

        [DataMember]
        public ConfigurationSettings ConfigurationSettings;

        [DataMember]
        public PreReqs PreReqs;

        [DataMember]
        public MinVersionRequirements VersionRequirements;

        /// <summary>
        /// Copies the relevant fields from a second instance of the UserMigrationSettings class
        /// to this instance.
        /// </summary>
        /// <param name="newMigrationSettings">Instance to us as the data source</param>
        /// <param name="migrationStoreCollection">List of MigrationStores</param>
        public void CopyFromData(UserMigrationSettings newMigrationSettings, MigrationStoreCollection migrationStoreCollection = null)
        {
            // PreReqs and VersionRequirements are shared by reference with the source instance,
            // while ConfigurationSettings is copied into this instance's own object. A null
            // argument throws, and a null ConfigurationSettings on this instance also throws.
            PreReqs = newMigrationSettings.PreReqs;
            ConfigurationSettings.CopyFromData(newMigrationSettings.ConfigurationSettings, migrationStoreCollection);
            VersionRequirements = newMigrationSettings.VersionRequirements;
        }
    }
}
