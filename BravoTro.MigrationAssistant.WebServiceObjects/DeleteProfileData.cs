using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// DeleteProfile action data to be sent from the Migration Assistant Service to the client
    /// </summary>
    [DataContract(Namespace = "")]
    public class DeleteProfileData : ActionData
    {
        /// <summary>
        /// The name of the profile to delete on the client; an empty name has its own error in
        /// ErrorNames.
        /// </summary>
        public DeleteProfileData(string profileName)
        {
            ProfileName = profileName;
        }

        [DataMember]
        public string ProfileName;
    }
}
