using MigrationEngine;
using MigrationEngine.Arguments;
using CYDATIA.Client.EventHandlers;

namespace MAPIHelper
{
    public interface IMAPIHelperActions
    {
        /// <summary>
        /// Exposes the engine these actions drive, so callers can reach it directly.
        /// </summary>
        RedemptionEngine MigrationEngine { get; }

        /// <summary>
        /// Connects to another named pipe and allows messages back to the main Client.
        /// </summary>
        /// <returns>True if successfully connected, else returns false.</returns>
        bool InitializeClientHelperPipe();

        /// <summary>
        /// An event on the RedemptionExchangeMAPIHelper complete.
        /// </summary>
        /// <param name="completedArgs">A completed args.</param>
        void SendHelperMigrationComplete(CompletedArgs completedArgs);

        /// <summary>
        /// An event on the RedemptionExchange MAPI Helper Error.
        /// </summary>
        /// <param name="errorArgs">An error args.</param>
        void SendHelperMigrationError(ErrorArgs errorArgs);

        /// <summary>
        /// An event on the RedemptionExchange MAPI Helper Milestone.
        /// </summary>
        /// <param name="milestoneArgs">The milestone args.</param>
        void SendHelperMigrationMilestone(MilestoneArgs milestoneArgs);

        /// <summary>
        /// An event on the redemption exchange mapi helper update.
        /// </summary>
        /// <param name="updateArgs">An update args.</param>
        void SendHelperMigrationUpdate(UpdateArgs updateArgs);

        /// <summary>
        /// This function releases existing RPC handles and sets a calculated password.
        /// </summary>
        /// <param name="emailAddress">The targeted email address for this operation.</param>
        /// <param name="autodiscoverEndpoint">The input autodiscover endpoint of the target email server.</param>
        /// <param name="pwvalue">The input password to be applied to the account.</param>
        /// <param name="outlookMajorVersion">The input major version of Outlook for the target system.</param>
        /// <param name="writeover">Specifies whether this shoudl write over an existing entry or simply try and add it.</param>
        /// <param name="reason">A reason for failures, if it fails.</param>
        /// <returns>True, if operation completes, else False.</returns>
        bool SetPasswordForEmail(string emailAddress, string autodiscoverEndpoint, string pwvalue, string outlookMajorVersion, bool writeover, ref string reason);
    }
}
