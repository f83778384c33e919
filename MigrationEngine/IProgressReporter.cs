using System;

namespace MigrationEngine
{
    /// <summary>
    /// The progress events a migration engine raises: updates (UpdateArgs), milestones
    /// (MilestoneArgs), errors (ErrorArgs) and completion (CompletedArgs).
    /// </summary>
    public interface IProgressReporter
    {
        event EventHandler OnUpdate;

        event EventHandler OnMilestone;

        event EventHandler OnError;

        event EventHandler OnMigrationComplete;
    }
}
