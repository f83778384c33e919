using System;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// The follow-up suggested for an error: the action, the preset to retry with, and the delay
    /// before retrying.
    /// </summary>
    [Serializable]
    public class ErrorRemedialAction
    {
        public RemedialAction Action { get; set; }
        public NamedConfiguration RetryConfig { get; set; }
        public TimeSpan RetryTime { get; set; }

        public ErrorRemedialAction()
        {
            this.Action = RemedialAction.Unknown;
            this.RetryConfig = NamedConfiguration.Default;
            // 36500 days acts as an "effectively never" retry delay for the Unknown default.
            this.RetryTime = System.TimeSpan.FromDays(36500);
        }

        public ErrorRemedialAction(RemedialAction action)
        {
            this.Action = action;
            this.RetryConfig = NamedConfiguration.Default;
            // This constructor uses a one-minute retry delay with the Default preset.
            this.RetryTime = new System.TimeSpan(0, 1, 0);
        }

        public ErrorRemedialAction(RemedialAction action, NamedConfiguration retryConfig, System.TimeSpan retryTime)
        {
            this.Action = action;
            this.RetryConfig = retryConfig;
            this.RetryTime = retryTime;
        }

        public override string ToString()
        {
            switch (Action)
            {
                case RemedialAction.None:
                    return string.Format("None");

                case RemedialAction.Unknown:
                    return string.Format("Unknown");

                case RemedialAction.Retry:
                    // RetryTime is given in hours, so the one-minute default shows as about 0.0167
                    // hours.
                    return string.Format("Retry with {0} in {1} hours", this.RetryConfig, this.RetryTime.TotalHours);

                case RemedialAction.CreateMigrationTask:
                    return string.Format("Create Migration Task");

                case RemedialAction.CreatePartnerAlert:
                    return string.Format("Create Partner Alert");

                default:
                    return string.Format("default Remedial Action");
            }
        }
    }

    /// <summary>
    /// Holds a single error or message from the migration process to be logged.
    /// </summary>
    [Serializable]
    public class MigrationError
    {
        public DateTime TimeStamp { get; set; }
        public string ErrorName { get; set; }
        public int ItemCount { get; set; }
        public ErrorType ErrType { get; set; }
        public ErrorPriority Priority { get; set; }
        public ErrorLevel Level { get; set; }
        public ErrorSource Source { get; set; }
        public ErrorReason Reason { get; set; }
        public ErrorReasonGroup ReasonGroup { get; set; }
        public ErrorRemedialAction RemedialAction { get; set; }
        public string ErrorProfile { get; set; }
        public EmailProtocol SourceProtocol { get; set; }
        public string SourceAddress { get; set; }
        public string SourceUserId { get; set; }
        public string SourcePath { get; set; }
        public string DestinationAddress { get; set; }
        public string DestinationUserId { get; set; }
        public string DestinationPath { get; set; }
        public MigrationObjectType ObjectType { get; set; }
        public string[] Details { get; set; }

        /// <summary>
        /// Converts the error to a tab delimited string.
        /// </summary>
        public override string ToString()
        {
            // The Details fields come first and then seventeen fixed fields, all separated by
            // tabs. The column count therefore varies with the length of Details, and a null
            // Details still produces a leading tab. Null fields become empty columns. A tab inside
            // a value would shift the columns after it.
            return string.Join("\t", this.Details ?? new string[0]) + "\t"
                + string.Join("\t",
                new object[]{
                        this.ErrorName ?? string.Empty,
                        this.ErrType,
                        this.Level,
                        this.Reason,
                        this.ReasonGroup,
                        this.Source,
                        this.SourceProtocol,
                        this.SourceAddress,
                        this.SourceUserId,
                        this.SourcePath,
                        this.DestinationAddress,
                        this.DestinationUserId,
                        this.DestinationPath,
                        this.ObjectType,
                        this.ErrorProfile,
                        this.TimeStamp,
                        this.RemedialAction
                    });
        }
    }

    /// <summary>
    /// How did the MigrationPass exit.
    /// </summary>
    public class MigrationPassResult
    {
        public Guid? migrationPassId { get; set; }
        public SyncResult syncResult { get; set; }
        public SyncErrorReason syncErrorReason { get; set; }
        public ErrorRemedialAction remedialAction { get; set; }
        public EmailProtocol? emailProtocol { get; set; }
        public IEnumerable<MigrationObjectType> migrationObjectTypes { get; set; }
        public string ErrorMessage { get; set; }
        public int SourceItems { get; set; }
        public int NewItemsMoved { get; set; }
        public int TotalItemsMoved { get; set; }
        public bool DedupeLikelyNeeded { get; set; }
        public Dictionary<string, int> GoogleLabelCategories { get; set; }
        public string JsonSummary { get; set; }

        /// <summary>
        /// Initializes a default result object
        /// </summary>
        public MigrationPassResult(Guid? gMigrationPassId)
        {
            // Starts with an empty object type list, zero counters and an empty label dictionary,
            // so callers can add to them without null checks. syncResult and syncErrorReason keep
            // their enum default values.
            this.migrationPassId = gMigrationPassId;
            this.migrationObjectTypes = new List<MigrationObjectType>();
            SourceItems = 0;
            NewItemsMoved = 0;
            TotalItemsMoved = 0;
            DedupeLikelyNeeded = false;
            GoogleLabelCategories = new Dictionary<string, int>();
        }

        /// <summary>
        /// Initializes Result object with the given values for each member.
        /// </summary>
        public MigrationPassResult(Guid? gMigrationPassId, SyncResult syncResult, SyncErrorReason? mySyncErrorReason = null, EmailProtocol? emailProtocol = null,
            IEnumerable<MigrationObjectType> myMOTs = null, string sErrorMessage = null)
        {
            this.migrationPassId = gMigrationPassId;
            this.syncResult = syncResult;
            // A missing reason is stored as NA, never as the enum default.
            this.syncErrorReason = (mySyncErrorReason == null) ? SyncErrorReason.NA : mySyncErrorReason.Value;
            this.emailProtocol = emailProtocol;
            // Unlike the other constructor, this one keeps myMOTs as given, so
            // migrationObjectTypes is null when the argument is omitted.
            this.migrationObjectTypes = myMOTs;
            this.ErrorMessage = sErrorMessage;
            SourceItems = 0;
            NewItemsMoved = 0;
            TotalItemsMoved = 0;
            DedupeLikelyNeeded = false;
            GoogleLabelCategories = new Dictionary<string, int>();
        }

        /// <summary>
        /// Handy collection method for use in some of the constructors.
        /// </summary>
        /// <param name="gMigrationPassId"></param>
        /// <param name="syncResult"></param>
        /// <param name="mySyncErrorReason"></param>
        /// <param name="sErrorMessage"></param>
        /// <returns></returns>
        public static List<MigrationPassResult> ReturnSingle(Guid? gMigrationPassId, SyncResult syncResult, SyncErrorReason? mySyncErrorReason = null,
            string sErrorMessage = null)
        {
            // Built through the single-argument constructor, so migrationObjectTypes is an empty
            // list here, never null, and emailProtocol stays null.
            MigrationPassResult r = new MigrationPassResult(gMigrationPassId);

            r.syncResult = syncResult;
            r.syncErrorReason = (mySyncErrorReason == null) ? SyncErrorReason.NA : mySyncErrorReason.Value;
            r.ErrorMessage = sErrorMessage;

            return new List<MigrationPassResult>() { r };


        }
    }
}
