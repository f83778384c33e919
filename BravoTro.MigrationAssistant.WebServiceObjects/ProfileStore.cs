/*
 * Describes one store in a mail profile: type, name, ID, size, and default and preferred flags.
 */
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Defines an email store
    /// </summary>
    [DataContract(Namespace = "")]
    public class ProfileStore
    {
        [DataMember]
        public string StoreType;

        [DataMember]
        public bool IsDefault;

        [DataMember]
        public double StoreSize;

        [DataMember]
        public string StoreID;

        [DataMember]
        public string StoreName;

        /// <summary>
        /// IsPrefferred is the serialized element name and must match the other side exactly as
        /// spelled.
        /// </summary>
        [DataMember]
        public bool IsPrefferred;
    }
}
