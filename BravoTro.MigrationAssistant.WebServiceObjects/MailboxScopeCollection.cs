/*
 * A list of mailbox scope names, serialized as repeated Scope elements, with a readable summary.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Contains a series of mailbox scope names
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "Scope")]
    public class MailboxScopeCollection : Collection<string>
    {
        /// <summary>
        /// Returns "No Scopes" when empty; otherwise, for two entries for example, "Scopes: Inbox,
        /// Calendar".
        /// </summary>
        public override string ToString()
        {
            if (Count == 0)
            {
                return "No Scopes";
            }
            return "Scopes: " + string.Join(", ", this);
        }
    }
}
