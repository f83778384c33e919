/*
 * Extends the action report with two more ActionInformation blocks, one for the app and one for
 * the service.
 */
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class ReportErrorRequest : ReportActionRequest
    {
        [DataMember]
        public ActionInformation AppInformation;
        [DataMember]
        public ActionInformation ServiceInformation;

        public ReportErrorRequest() : base()
        {
        }
   }
}
