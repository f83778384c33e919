/*
 * Registration or login request combining credentials with the client machine, Windows user,
 * network addresses, image name and app version.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    public class UserRegistrationRequest : RequestMessage
    {
        [DataMember]
        public string Username;
        [DataMember]
        public string Password; // password or orgKey -- used only on service call in login/register
        [DataMember]
        public string MachineID;
        [DataMember]
        public string Image;
        /// <summary>
        /// Not set by the constructor, so it stays null unless assigned, and the same holds for
        /// ClientIPAddress.
        /// </summary>
        [DataMember]
        public string Domain;
        [DataMember]
        public string WindowsUserID;
        [DataMember]
        public string MACAddresses;
        [DataMember]
        public string AppVersion;
        [DataMember]
        public string ClientIPAddress;

        /// <summary>
        /// pwOrOrgKey lands in Password and ImageName in Image; every other argument goes to the
        /// field of the same name.
        /// </summary>
        public UserRegistrationRequest(string Username, string pwOrOrgKey, string MachineID, string WindowsUserID, string MACAddresses,
            string ImageName, string Version) : base()
        {
            this.Username = Username;
            this.Password = pwOrOrgKey;
            this.MachineID = MachineID;
            this.Image = ImageName;
            this.WindowsUserID = WindowsUserID;
            this.MACAddresses = MACAddresses;
            this.AppVersion = Version;
        }
        public UserRegistrationRequest()
        {
        }

    }
}
