/*
 * Sign-in request pairing credentials with client machine details, sent as a RequestMessage whose
 * fields serialize without an XML namespace.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class AuthenticationRequest : RequestMessage
    {
        [DataMember]
        public string Username;
        [DataMember]
        public string Password;
        [DataMember]
        public string MACAddresses;
        /// <summary>
        /// Nullable so that a request without a machine token can leave it out.
        /// </summary>
        [DataMember]
        public Guid? PCToken;
        [DataMember]
        public string ImageName;
        [DataMember]
        public string AppVersion;
        /// <summary>
        /// Neither constructor sets this, so it stays null unless assigned directly.
        /// </summary>
        [DataMember]
        public string ClientIPAddress;

        public AuthenticationRequest(string Username, string Password, string MACAddresses, 
            Guid PCToken, string ImageName, string Version) : base()
        {
            this.Username = Username;
            this.Password = Password;
            this.MACAddresses = MACAddresses;
            // An empty Guid is not copied, so PCToken stays null in that case.
            if (PCToken != Guid.Empty)
                this.PCToken = PCToken;
            this.ImageName = ImageName;
            this.AppVersion = Version;
        }

        public AuthenticationRequest()
        {
        }
    }
}
