using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Contains a series of EmailAccount instances
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "EmailAccounts")]
    [KnownType(typeof(EmailAccount))]
    [KnownType(typeof(AutocompleteItem))]
    public class EmailAccountCollection : Collection<EmailAccount>
    {
    }

    /// <summary>
    /// Contains a series of AutocompleteItem instances
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "AutocompleteItem")]
    public class AutocompleteItemCollection : Collection<AutocompleteItem>
    {
    }
}
