/*
 * Gathers issue lines under a title, with an intervention level that only rises as issues are
 * added. AddIssue appends lines and raises the level, HasIssues tests the list, and PrintAll or
 * PrintLimited join the lines with newlines for output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class IssueReport
    {
        [DataMember]
        public InterventionLevelEnum interventionLevel;
        [DataMember]
        public String title;
        /// <summary>
        /// Set from the isError argument; both constructors default it to false.
        /// </summary>
        [DataMember]
        public Boolean writeToError;
        [DataMember]
        public List<String> issuesList;
        
        public IssueReport (string title, InterventionLevelEnum level, List<string> issues, bool isError = false)
        {
            this.title = title;
            this.interventionLevel = level;
            // The caller's list is stored as is, not copied, so later changes to it show here.
            this.issuesList = issues;
            this.writeToError = isError;
        }

        public IssueReport(string title, bool isError = false)
        {
            this.title = title;
            this.interventionLevel = InterventionLevelEnum.none;
            this.issuesList = new List<string>();
            this.writeToError = isError;
        }

        public bool HasIssues()
        {
            return this.issuesList.Count > 0;
        }

        public string PrintAll()
        {
            return string.Join("\n", this.issuesList);
        }

        public string PrintLimited(int maxLength = 2000)
        {
            string Issues = string.Join("\n", this.issuesList);
            if (!String.IsNullOrEmpty(Issues) && Issues.Length > maxLength)
                Issues = Issues.Substring(0, maxLength);
            return Issues;
        }

        public void AddIssue(string issue, InterventionLevelEnum raiseLevel = InterventionLevelEnum.none)
        {
            this.issuesList.Add(issue);
            // The comparison follows enum order, so adding an issue at a lower level never lowers
            // a higher level set earlier.
            if (raiseLevel > this.interventionLevel)
                this.interventionLevel = raiseLevel;
        }

    }
}
