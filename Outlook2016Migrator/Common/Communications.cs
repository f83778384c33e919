using MigrationEngine;
using MigrationEngine.Arguments;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace Common
{
    /// <summary>
    /// Sends the migration's messages to the client on the response pipe, each as the client's
    /// MigrationEngineProxy reads it: the action names the message and the data is the object
    /// serialized to Base64. An error goes as the issue report the client forwards to the server.
    /// </summary>
    public class Communications : ICommunications
    {
        public void SendHandleDialogRequest(HandleDialogArgs handleDialogArgs)
        {
            Send("HandleSigninDialog", handleDialogArgs);
        }

        public void SendHelperMigrationComplete(CompletedArgs completedArgs)
        {
            Send("MigrationCompleted", completedArgs);
        }

        public void SendHelperMigrationError(ErrorArgs errorArgs)
        {
            Send("MigrationError", new IssueReport(errorArgs.FriendlyMessage));
        }

        public void SendHelperMigrationMilestone(MilestoneArgs milestoneArgs)
        {
            Send("MigrationMilestone", milestoneArgs);
        }

        public void SendHelperMigrationUpdate(UpdateArgs updateArgs)
        {
            Send("MigrationUpdate", updateArgs);
        }

        public void SendIssueReport(IssueReport issueReport)
        {
            Send("IssueReport", issueReport);
        }

        public void SendMigrationUpdate(MigrationUpdate migrationUpdate)
        {
            Send("MigrationMigrationUpdate", migrationUpdate);
        }

        private static void Send(string action, object data)
        {
            ProcessHelper.SendPipeMessage(ProcessHelper.ResponsePipe, ApplicationConstants.Pipe.Targets.Migrator,
                ApplicationConstants.Pipe.Targets.Client, action, data.SerializeToBase64());
        }
    }
}
