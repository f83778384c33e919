/*
 * An ordered list of MigrationStore items, serialized as Store elements.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Contains a series of MigrationStore instances
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "Store")]
    public class MigrationStoreCollection : Collection<MigrationStore>
    {
        /// <summary>
        /// Reports only the first store's scopes, for example "Scopes: Inbox". If that store's
        /// Scopes is null, the interpolation yields an empty string.
        /// </summary>
        public override string ToString()
        {
            if (Count == 0)
            {
                return "No Stores";
            }
            return $"{this[0].Scopes}";
        }
    }
}
