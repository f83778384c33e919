using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BravoTro.MigrationAssistant.Common.Interfaces;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    public class CVWebServiceError 
    {
        public CVWebServiceError()
        {
            // Context starts out non-null so callers can add pairs without checking.
            Context = new Dictionary<string, string>();
        }

        [DataMember]
        public int ErrorCode { get; set; }

        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Null means no retry deadline was given.
        /// </summary>
        [DataMember]
        public Nullable<DateTime> RetryUntilDateTime { get; set; }

        /// <summary>
        /// Not serialized, so any pairs placed here never reach the client.
        /// </summary>
        [IgnoreDataMember] //do not serialize this
        public Dictionary<string, string> Context { get; set; }  

        //Context.  Can be used to fill out any number of Key Value pairs.

        public override string ToString()
        {
            // For example, Description "Timeout", ErrorCode 5 and Source "Sync" give: Timeout (5)
            // from 'Sync'.
            return string.Format("{0} ({1}) from '{2}'", Description, ErrorCode, Source);
        }

    }

}
