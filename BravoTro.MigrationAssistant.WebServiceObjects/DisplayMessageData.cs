using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Data to be sent from the service to the client
    /// </summary>
    [DataContract(Namespace = "")]
    public class DisplayMessageData : ActionData
    {
        /// <summary>
        /// The header and body are shown to the user as sent.
        /// </summary>
        public DisplayMessageData(string header, string body)
        {
            this.header = header;
            this.body = body;
        }

        [DataMember]
        public string header;

        [DataMember]
        public string body;
    }
}
