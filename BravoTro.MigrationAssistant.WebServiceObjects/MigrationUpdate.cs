/*
 * Carries a titled migration progress update marked with a stage, holding a migration report and,
 * for full updates, detailed results. Both constructors cut the report down to statistics when the
 * mark is initialSendOnly, and PrintAll renders the report only for the final mark.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using GALLANIX.Common.Types;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
   [DataContract(Namespace = "")]
   [Serializable]
    public class MigrationUpdate
    {
        [DataMember]
        public migrationUpdateMarkEnum mark;

        [DataMember]
        public string title;

        [DataMember]
        public GALLANIX.Common.Types.MigrationReport migrationReport;

        [DataMember]
        public GALLANIX.Common.Types.DetailedResults detailedResults;

        public MigrationUpdate(string title, migrationUpdateMarkEnum mark, MigrationReport report)
        {
            this.title = title;
            this.mark = mark;
            // For initialSendOnly the report is replaced by the result of StatsOnly(), so whatever
            // that call leaves out is not sent.
            if (mark == migrationUpdateMarkEnum.initialSendOnly)
            {
                this.migrationReport = report.StatsOnly();
            }
            else
            {
                this.migrationReport = report;
            }
        }

        public MigrationUpdate(string title, migrationUpdateMarkEnum mark, MigrationReport report, DetailedResults detailedResults)
        {
            this.title = title;
            this.mark = mark;
            // For initialSendOnly the detailed results are dropped as well, and the field stays
            // null.
            if (mark == migrationUpdateMarkEnum.initialSendOnly)
            {
                this.migrationReport = report.StatsOnly();
            }
            else
            {
                this.migrationReport = report;
                this.detailedResults = detailedResults;
            }
        }

        public string PrintAll()
        {
            StringBuilder sb = new StringBuilder(String.Format("{0} - {1}", title, mark));
            if (mark == migrationUpdateMarkEnum.final)
            {
                // Other marks print only the title and mark; a null from migrationReport.PrintAll
                // becomes an empty line, and a null detailedResults formats as an empty string.
                sb.AppendLine(migrationReport.PrintAll() ?? "");
                sb.AppendLine(String.Format("{0}", detailedResults));
            }
            return sb.ToString();
        }
    }   
}
