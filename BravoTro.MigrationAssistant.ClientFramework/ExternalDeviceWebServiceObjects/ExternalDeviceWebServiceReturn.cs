using System.Runtime.Serialization;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace BravoTro.MigrationAssistant.ExternalDeviceWebServiceObjects
{
    /// <summary>
    /// Reply of the external device events web service; ErrorMessage is null when the call
    /// succeeded.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ExternalDeviceWebServiceReturn
    {
        [DataMember]
        public CVWebServiceError ErrorMessage { get; set; }
    }
}
