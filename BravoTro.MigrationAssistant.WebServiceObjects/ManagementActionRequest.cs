/*
 * Asks the service to run a management action, chosen by number, on one device on behalf of a
 * named requestor.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class ManagementActionRequest : RequestMessage
    {
        [DataMember]
        public Guid DeviceID;
        [DataMember]
        public string RequestorName; // user sending the request
        [DataMember]
        public int ManagementActionID;
        /// <summary>
        /// Two string and two integer parameter slots; this class gives them no fixed meaning, and
        /// unset integers stay 0.
        /// </summary>
        [DataMember]
        public string StrParameter1;
        [DataMember] 
        public string StrParameter2;
        [DataMember]
        public int IntParameter1;
        [DataMember]
        public int IntParameter2;
        [DataMember]
        public bool OverrideConstraint;
        [DataMember]
        public bool UpdateVolatiles;

        public ManagementActionRequest() : base()
        {
        }       
    }
}
