using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// A collection of CVAction objects.  This collection is typically
    /// returned from the getAvailableActions method but may be used for any
    /// other transport of actions between the Service and Migration Assistant.
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "Action")]
    public class ActionCollection : Collection<CVAction>
    {
    }
}
