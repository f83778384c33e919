/*
 * Request that pairs a user token and a PC token with an optional BusinessRules payload.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    public class BusinessRulesRequest : RequestMessage
    {
        [DataMember]
        public Guid UserToken;
        [DataMember]
        public Guid PCToken;
        [DataMember]
        public BusinessRules BusinessRules;

        public BusinessRulesRequest(Guid gUserToken, Guid gPCToken) : base()
        {
            UserToken = gUserToken;
            PCToken = gPCToken;
        }

        /// <summary>
        /// BusinessRules is a class, so the request holds the caller's object itself, and later
        /// changes to it before sending appear in the request.
        /// </summary>
        public BusinessRulesRequest(Guid gUserToken, Guid gPCToken, BusinessRules businessRules) : base()
        {
            UserToken = gUserToken;
            PCToken = gPCToken;
            BusinessRules = businessRules;
        }

        public BusinessRulesRequest(Guid gUserToken, Guid gPCToken, string title, InterventionLevelEnum level, List<string> issueList) : base()
        {
            UserToken = gUserToken;
            PCToken = gPCToken;
            // Only an empty BusinessRules is created here; the title, level and issue list
            // arguments are not stored.
            BusinessRules = new BusinessRules();
        }
    }
}
