/*
 * Describes one mail account for transport: its type and ID, its default and preferred flags, and
 * the ProfileStore entries it holds.
 */
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Defines an email account
    /// </summary>
    [DataContract(Namespace = "")]
    public class EmailAccount
    {
        [DataMember]
        public string AccountType;

        [DataMember]
        public bool IsDefault;

        [DataMember]
        public string AccountID;

        [DataMember]
        public ProfileStoreCollection Stores;

        [DataMember]
        public bool IsPreferred;
    }
}
