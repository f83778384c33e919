using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Precheck data to be sent from the service to the client
    /// </summary>
    [DataContract(Namespace = "")]
    public class PrecheckData : ActionData
    {
        /// <summary>
        /// Names the existing profile the client should run its checks against.
        /// </summary>
        public PrecheckData(string profileName)
        {
            ProfileName = profileName;
        }

        [DataMember]
        public string ProfileName;
    }
}
