using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Defines the data required to migrate from a single profile to an Office365 Profile
    /// </summary>
    [DataContract(Namespace = "")]
    public class MigrationData : ActionData
    {
        /// <summary>
        /// Stores may be null on arrival; the collection is not created here.
        /// </summary>
        [DataMember]
        public MigrationStoreCollection Stores;

        [DataMember]
        public UserMigrationSettings UserMigrationSettings;
    }
}
