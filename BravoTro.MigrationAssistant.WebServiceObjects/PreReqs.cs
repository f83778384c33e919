using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    public class PreReqs
    {
        /// <summary>
        /// Carries a maximum mailbox size; its unit is not fixed by this type.
        /// </summary>
        [DataMember]
        public int MaxMailBoxSize;
    }
}
