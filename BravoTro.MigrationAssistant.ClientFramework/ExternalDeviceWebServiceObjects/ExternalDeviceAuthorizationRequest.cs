using System.Runtime.Serialization;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace BravoTro.MigrationAssistant.ExternalDeviceWebServiceObjects
{
    /// <summary>
    /// Asks the external device events web service to authorize an external device.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ExternalDeviceAuthorizationRequest : RequestMessage
    {
    }
}
