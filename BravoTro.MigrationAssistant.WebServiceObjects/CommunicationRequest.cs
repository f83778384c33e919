/*
 * Check-in message describing the client machine, its Windows user, network addresses, image name
 * and app version.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class CommunicationRequest : RequestMessage
    {
        [DataMember]
        public string Domain;
        [DataMember]
        public string MachineID;
        [DataMember]
        public string Image;
        [DataMember]
        public string WindowsUserID; // originally Domain\WindowsUser
        [DataMember]
        public string MACAddresses;
        [DataMember]
        public string AppVersion;
        [DataMember]
        public string ClientIPAddress;

        public CommunicationRequest(string MachineID, string WindowsUserID, string MACAddresses,
            string ImageName, string Version) : base()
        {
            this.MachineID = MachineID;
            this.Image = ImageName;
            this.WindowsUserID = WindowsUserID;
            this.MACAddresses = MACAddresses;
            this.AppVersion = Version;
        }

        public CommunicationRequest()
        {
        }
    }
}
