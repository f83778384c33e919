using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Contains a series of ProfileStore instances
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "ProfileStore")]
    public class ProfileStoreCollection : Collection<ProfileStore>
    {
    }
}
