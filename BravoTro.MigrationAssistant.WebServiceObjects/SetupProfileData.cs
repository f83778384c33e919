using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Profile setup data to be sent from the Migration Assistant service to the client
    /// </summary>
    [DataContract(Namespace = "")]
    public class SetupProfileData : ActionData
    {
        /// <summary>
        /// DeleteBeforeCreate defaults to false, so an existing profile is kept unless the caller
        /// asks for removal first.
        /// </summary>
        public SetupProfileData(
            UserMigrationSettings userMigrationSettings,
            bool deleteBeforeCreate = false)
        {
            UserMigrationSettings = userMigrationSettings;
            DeleteBeforeCreate = deleteBeforeCreate;
        }

        [DataMember]
        public UserMigrationSettings UserMigrationSettings;

        [DataMember]
        public bool DeleteBeforeCreate;
    }
}
