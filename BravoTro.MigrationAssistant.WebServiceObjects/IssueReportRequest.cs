/*
 * Wraps an IssueReport with a user and PC token pair; the constructors chain so the tokens are set
 * first and the report is attached after.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    public class IssueReportRequest : RequestMessage
    {
        [DataMember]
        public Guid UserToken;
        [DataMember]
        public Guid PCToken;
        [DataMember]
        public IssueReport IssueReport;
        
        public IssueReportRequest(Guid gUserToken, Guid gPCToken) : base()
        {
            UserToken = gUserToken;
            PCToken = gPCToken;
        }

        public IssueReportRequest(Guid gUserToken, Guid gPCToken, IssueReport issueReport) : this(gUserToken, gPCToken)
        {
            this.IssueReport = issueReport;
        }

        /// <summary>
        /// Builds a new IssueReport from the parts with writeToError fixed to false; the issue list
        /// is passed through without a copy.
        /// </summary>
        public IssueReportRequest(Guid gUserToken, Guid gPCToken, string title, InterventionLevelEnum level, List<string> issueList) : 
            this(gUserToken, gPCToken, new IssueReport(title, level, issueList, false))
        {
         }
    }
}
