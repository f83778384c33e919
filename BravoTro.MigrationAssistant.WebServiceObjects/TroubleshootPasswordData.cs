/*
 * Gives the client what it needs for password troubleshooting: email address, username, password,
 * autodiscover endpoint, server connection point and a local password flag.
 */
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Password troubleshooting data to be sent from the service to the client
    /// </summary>
    [DataContract(Namespace = "")]
    public class TroubleshootPasswordData : ActionData
    {
        /// <summary>
        /// Each argument goes to its matching field; the userLocalPW argument sets UseLocalPW.
        /// </summary>
        public TroubleshootPasswordData(string emailAddress, string userName, string password, string autodiscoverEndpoint, bool userLocalPW, string serverConnectionPoint)
        {
            EmailAddress = emailAddress;
            Username = userName;
            Password = password;
            AutodiscoverEndpoint = autodiscoverEndpoint;
            UseLocalPW = userLocalPW;
            ServerConnectionPoint = serverConnectionPoint;
        }

        [DataMember]
        public string EmailAddress;

        [DataMember]
        public string Username;

        [DataMember]
        public string Password;

        [DataMember]
        public string AutodiscoverEndpoint;

        [DataMember]
        public bool UseLocalPW;

        [DataMember]
        public string ServerConnectionPoint;
    }
}
