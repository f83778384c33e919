/*
 * Carries the outcome of one action as a data contract: a status string, exception text, detailed
 * results, and the credential and vector responses of an autodiscover run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using GALLANIX.Common.Types;
using GALLANIX.Common.Types.Autodiscover;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// The KnownType entries let the serializer accept the autodiscover base types, and a list of
    /// them, in these fields.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(AutodiscoverBase))]
    [KnownType(typeof(AutodiscoverResultBase))]
    [KnownType(typeof(List<AutodiscoverResultBase>))]
    public class ActionInformation
    {
        [DataMember]
        public string Status;

        [DataMember]
        public string Exception;

        [DataMember]
        public DetailedResults DetailedResultsDict;

        // autodiscover specifics
        [DataMember]
        public AutodiscoverResultBase CredentialResponse;
        [DataMember]
        public List<AutodiscoverResultBase> VectorResponses;

        public ActionInformation()
        {
            // Only instances built in code start with an empty list; DataContractSerializer runs
            // no constructors, so a deserialized instance holds whatever the payload sends, which
            // may be null.
            VectorResponses = new List<AutodiscoverResultBase>();
        }
    }
}
