/*
 * Abstract base for the request messages; its KnownType list lets a contract typed as
 * RequestMessage carry any of the listed subclasses. A new request type sent through such a
 * contract needs its own entry here, otherwise the serializer rejects it.
 */
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    [KnownType(typeof(CommunicationRequest))]
    [KnownType(typeof(AuthenticationRequest))]
    [KnownType(typeof(BusinessRulesRequest))]
    [KnownType(typeof(GetActionsRequest))]
    [KnownType(typeof(GetClientActionsRequest))]
    [KnownType(typeof(GetServiceActionsRequest))]
    [KnownType(typeof(InventoryRequest))]
    [KnownType(typeof(IssueReportRequest))]
    [KnownType(typeof(ManagementActionRequest))]
    [KnownType(typeof(MeasurementReportRequest))]
    [KnownType(typeof(MigrationUpdateRequest))]
    [KnownType(typeof(PostProfileAndStoreRequest))]
    [KnownType(typeof(ReportActionRequest))]
    [KnownType(typeof(UserRegistrationRequest))]
		public abstract class RequestMessage
    {
        protected RequestMessage() : base()
        {
        }
    }
}
