using System.Runtime.Serialization;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace BravoTro.MigrationAssistant.ExternalDeviceWebServiceObjects
{
    /// <summary>
    /// An event of an external device posted to the external device events web service.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ExternalDeviceEventRequest : RequestMessage
    {
    }
}
