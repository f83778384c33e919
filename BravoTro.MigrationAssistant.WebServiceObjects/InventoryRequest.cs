/*
 * Carries a PC inventory and the email accounts found on that PC, tagged with user and PC tokens,
 * from client to service.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Inventory request.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(EmailAccountCollection))]
    public class InventoryRequest : RequestMessage
    {
        [DataMember]
        public Guid UserToken;

        [DataMember]
        public Guid PCToken;

        [DataMember]
        public PCInventory PCInventory;

        [DataMember]
        public EmailAccountCollection EmailAccounts;

        /// <summary>
        /// Starts with an empty PCInventory; EmailAccounts stays null until set. Deserialization
        /// skips this constructor.
        /// </summary>
        public InventoryRequest()
        {
            PCInventory = new PCInventory();
        }
    }
}
