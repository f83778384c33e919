/*
 * Declares a one-way outbound channel: each member hands one argument object (dialog request,
 * helper completion, error, milestone or update, issue report, or migration update) to the
 * implementer and returns nothing.
 */
using MigrationEngine;
using MigrationEngine.Arguments;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace Common
{
    public interface ICommunications
    {
        void SendHandleDialogRequest(HandleDialogArgs handleDialogArgs);
        void SendHelperMigrationComplete(CompletedArgs completedArgs);
        void SendHelperMigrationError(ErrorArgs errorArgs);
        void SendHelperMigrationMilestone(MilestoneArgs milestoneArgs);
        void SendHelperMigrationUpdate(UpdateArgs updateArgs);
        void SendIssueReport(IssueReport issueReport);
        void SendMigrationUpdate(MigrationUpdate migrationUpdate);
    }
}
