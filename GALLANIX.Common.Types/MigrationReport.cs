/*
 * Adds rate, size, sync, snapshot and error fields to the migration counters inherited from
 * MigrationStatsByType, then turns them into verdicts and text. MovedAnything, TouchedEverything
 * and MovedEverything are increasingly strict checks over the NEW_ and TODATE_ counters.
 * ValidationErrorMessage collects failure sentences, and IsValid tests for them. Each Print method
 * renders one part, and PrintAll joins them; StatsOnly returns a copy with the largest text fields
 * cleared.
 */
using System;
using System.Linq;
using System.Text;
using GALLANIX.Common.Types.Migration;

namespace GALLANIX.Common.Types
{
	[Serializable]
	public class MigrationReport : MigrationStatsByType
	{
		#region PLAYING
		public int ItemMovementPerHourRecentInterval { get; set; }
		public int ItemMovementPerHourTotal { get; set; }
		public int ItemMovementPerHourRecent { get; set; }

		/// <summary>
		/// The sizes and data-moved values are byte counts, as PrintNumbers labels them.
		/// </summary>
		public DateTime TGT_MailboxEarliestDateMoved { get; set; }
		public long TGT_MailboxInitialSize { get; set; }
		public long TGT_MailboxSize { get; set; }
		public long TGT_MailboxDataMoved { get; set; }
		public long TGT_MailboxDataMovedLastHour { get; set; }
		public long TGT_MailboxDataMovedRecent { get; set; }
		public long TGT_MailboxDataMovedRecentInterval { get; set; }

		public int STATE_PreviousSize { get; set; }
		public int STATE_CurrentSize { get; set; }

		public bool SYNC_PerformedSync { get; set; }
		public int SYNC_NumItemsReflagged { get; set; }
		public int SYNC_NumItemsDeletedFromDestination { get; set; }

		public string SNAPSHOT_SourceMailbox { get; set; }
		public string TRACE_Migration { get; set; }
		public string SNAPSHOT_DestinationMailboxPre { get; set; }
		public string SNAPSHOT_DestinationMailboxPost { get; set; }
		public string SNAPSHOT_SourceMailboxByType { get; set; }
		public string SNAPSHOT_DestinationMailboxByTypePre { get; set; }
		public string SNAPSHOT_DestinationMailboxByTypePost { get; set; }
		public string SNAPSHOT_SourceDestDiff { get; set; }

		public string ErrorSummary { get; set; }
		public string ErrorDetails { get; set; }
		public string JsonSummary { get; set; }
		public IMigrationErrorReport ErrorReport { get; set; }
		public ErrorRemedialAction NextAction { get; set; }

		/// <summary>
		/// True once at least one item has succeeded in this run, even if there were failures.
		/// </summary>
		public bool MovedAnything
		{
			get
			{
				return (this.NEW_NumItemsSuccess > 0);
			}
		}
		public bool MovedEverything
		{
			get
			{
				// Any batch, folder-content, folder or mailbox failure, or even one unexpected
				// item failure, rules out success; ValidationErrorMessage, by contrast, accepts
				// unexpected failures up to 1%.
				if (NEW_NumBatchesFail > 0) { return false; }
				if (NEW_NumFolderContentFail > 0) { return false; }
				if (NEW_NumFoldersFail > 0) { return false; }
				if (NEW_NumMailboxesFail > 0) { return false; }
				if (NEW_NumItemsFailUnexpected > 0) { return false; }
				// Every source item must be covered by items migrated to date plus expected
				// failures: 500 source items pass with 490 migrated and 10 expected failures, but
				// fail with 489 migrated.
				if (NEW_NumSourceItems > this.TODATE_NumItemsMigrated + this.NEW_NumItemsFailExpected) { return false; }
				// The number of folders created must equal the number of source folders exactly;
				// too few and too many both fail.
				if (NEW_NumFoldersSuccess < NEW_NumSourceFolders) { return false; }
				if (NEW_NumFoldersSuccess > NEW_NumSourceFolders) { return false; } // more folders than source has, problem
				// The change in the destination count must at least equal items migrated minus
				// items deleted: with 100 migrated and 5 deleted, a diff of 94 fails.
				if (NEW_NumDestinationItemsDiff < NEW_NumItemsMigrated - NEW_NumItemsDeleted) { 
					return false; 
				} // Post - Pre = Num items migrated
				// Destination items after the run, plus expected failures, must reach the source
				// count.
				if (NEW_NumDestinationItemsPost + NEW_NumItemsFailExpected < NEW_NumSourceItems) { 
					return false; 
				}
				// Total item failures may not go above 10% of source items, compared as float:
				// with 1000 source items, 101 failures fail.
				if (NEW_NumItemsFail > NEW_NumSourceItems * .10F) { return false; }

				return true;
			}
		}
		public bool TouchedEverything
		{
			get
			{
				// Unlike MovedEverything, this ignores item counts and unexpected item failures;
				// it needs only some success and no batch, folder-content, folder or mailbox
				// failure.
				return (MovedAnything && NEW_NumBatchesFail == 0 && NEW_NumFolderContentFail == 0 && NEW_NumFoldersFail == 0 && NEW_NumMailboxesFail == 0);
			}
		}
		public bool IsValid
		{
			get
			{
				// ValidationErrorMessage always starts with a line break, so output that is only
				// whitespace means no failure sentence was added; each read rebuilds the message.
				return ((string.IsNullOrWhiteSpace(ValidationErrorMessage)));
			}
		}
		public MigrationReport StatsOnly()
		{
			// MemberwiseClone makes a shallow copy, so reference members such as ErrorReport are
			// shared with the original; the by-type snapshots and the source-to-destination diff
			// are kept.
			MigrationReport print = (MigrationReport)this.MemberwiseClone();
			print.SNAPSHOT_DestinationMailboxPost = null;
			print.SNAPSHOT_DestinationMailboxPre = null;
			print.SNAPSHOT_SourceMailbox = null;
			print.TRACE_Migration = null;

			return print;
		}

		public string ValidationErrorMessage
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				sb.AppendLine();
				if (NEW_NumBatchesFail > 0) { sb.AppendLine("One or more batch failures were encountered."); }
				if (NEW_NumFolderContentFail > 0) { sb.AppendLine("One or more folder content failures were encountered."); }
				if (NEW_NumFoldersFail > 0) { sb.AppendLine("One or more folder creation failures were encountered."); }
				if (NEW_NumMailboxesFail > 0) { sb.AppendLine("One or more mailbox failures were encountered."); }
				// Unexpected item failures count here only above 1% of source items: with 1000
				// source items, 10 pass and 11 add the sentence.
				if (NEW_NumItemsFailUnexpected > (this.NEW_NumSourceItems * .01f)) { sb.AppendLine("Unexpected errors exceeded 1% of source messages. See error summary."); }
				return sb.ToString();
			}
		}
		public string PrintNumbers()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendLine(string.Format("TouchedEverything: {0}", this.TouchedEverything));
			sb.AppendLine(string.Format("MovedAnything: {0}", this.MovedAnything));
			sb.AppendLine(string.Format("MovedEverything: {0}", this.MovedEverything));
			sb.AppendLine(string.Format("IsValid: {0}", this.IsValid));
			sb.AppendLine(string.Format("NEW_NumSourceItems: {0}", this.NEW_NumSourceItems));
			sb.AppendLine(string.Format("NEW_NumSourceFolders: {0}", this.NEW_NumSourceFolders));
			sb.AppendLine(string.Format("NEW_NumDestinationItemsPre: {0}", this.NEW_NumDestinationItemsPre));
			sb.AppendLine(string.Format("NEW_NumDestinationItemsPost: {0}", this.NEW_NumDestinationItemsPost));
			sb.AppendLine(string.Format("NEW_NumDestinationItemsDiff: {0}", this.NEW_NumDestinationItemsDiff));
			sb.AppendLine(string.Format("NEW_NumItemsSuccess: {0}", this.NEW_NumItemsSuccess));
			sb.AppendLine(string.Format("NEW_NumItemsCompleted: {0}", this.NEW_NumItemsCompleted));
			sb.AppendLine(string.Format("NEW_NumItemsMigrated: {0}", this.NEW_NumItemsMigrated));
			sb.AppendLine(string.Format("NEW_NumItemsReplaced: {0}", this.NEW_NumItemsReplaced));
			sb.AppendLine(string.Format("NEW_NumItemsDeleted: {0}", this.NEW_NumItemsDeleted));
			sb.AppendLine(string.Format("NEW_NumItemsSkipped: {0}", this.NEW_NumItemsSkipped));
			sb.AppendLine(string.Format("NEW_NumFoldersSuccess: {0}", this.NEW_NumFoldersSuccess));
			sb.AppendLine(string.Format("NEW_NumItemsFail: {0}", this.NEW_NumItemsFail));
			sb.AppendLine(string.Format("NEW_NumItemsFailUnexpected: {0}", this.NEW_NumItemsFailUnexpected));
			sb.AppendLine(string.Format("NEW_NumItemsFailExpected: {0}", this.NEW_NumItemsFailExpected));
			sb.AppendLine(string.Format("NEW_NumBatchesFail: {0}", this.NEW_NumBatchesFail));
			sb.AppendLine(string.Format("NEW_NumFolderContentFail: {0}", this.NEW_NumFolderContentFail));
			sb.AppendLine(string.Format("NEW_NumFoldersFail: {0}", this.NEW_NumFoldersFail));
			sb.AppendLine(string.Format("NEW_NumMailboxesFail: {0}", this.NEW_NumMailboxesFail));
			// These two lines carry Success labels but print the TODATE Migrated counters.
			sb.AppendLine(string.Format("TODATE_NumItemsSuccess: {0}", this.TODATE_NumItemsMigrated));
			sb.AppendLine(string.Format("TODATE_PreviousNumItemsSuccess: {0}", this.TODATE_PreviousNumItemsMigrated));
			sb.AppendLine(string.Format("SYNC_PerformedSync: {0}", this.SYNC_PerformedSync.ToString()));
			sb.AppendLine(string.Format("SYNC_NumItemsReflagged: {0}", this.SYNC_NumItemsReflagged));
			sb.AppendLine(string.Format("SYNC_NumItemsDeletedFromDestination: {0}", this.SYNC_NumItemsDeletedFromDestination));
			sb.AppendLine(string.Format("ItemMovementPerHourRecentInterval: {0}", this.ItemMovementPerHourRecentInterval));
			sb.AppendLine(string.Format("ItemMovementPerHourTotal: {0}", this.ItemMovementPerHourTotal));
			sb.AppendLine(string.Format("ItemMovementPerHourRecent: {0}", this.ItemMovementPerHourRecent));
			sb.AppendLine(string.Format("TGT_MailboxEarliestDateMoved: {0}", this.TGT_MailboxEarliestDateMoved.ToString()));
			// KB and MB come from integer division and are truncated: 1,572,864 bytes prints as
			// 1536 KB and 1 MB.
			sb.AppendLine(string.Format("TGT_MailboxInitialSize: {0} bytes = {1} KB = {2} MB", this.TGT_MailboxInitialSize, this.TGT_MailboxInitialSize / 1024, this.TGT_MailboxInitialSize / (1024 * 1024)));
			sb.AppendLine(string.Format("TGT_MailboxSize: {0} bytes = {1} KB = {2} MB", this.TGT_MailboxSize, this.TGT_MailboxSize / 1024, this.TGT_MailboxSize / (1024 * 1024)));
			sb.AppendLine(string.Format("TGT_MailboxDataMoved: {0} bytes = {1} KB = {2} MB", this.TGT_MailboxDataMoved, this.TGT_MailboxDataMoved / 1024, this.TGT_MailboxDataMoved / (1024 * 1024)));
			sb.AppendLine(string.Format("TGT_MailboxDataMovedLastHour: {0} bytes = {1} KB = {2} MB", this.TGT_MailboxDataMovedLastHour, this.TGT_MailboxDataMovedLastHour / 1024, this.TGT_MailboxDataMovedLastHour / (1024 * 1024)));
			sb.AppendLine(string.Format("TGT_MailboxDataMovedRecent: {0} bytes = {1} KB = {2} MB", this.TGT_MailboxDataMovedRecent, this.TGT_MailboxDataMovedRecent / 1024, this.TGT_MailboxDataMovedRecent / (1024 * 1024)));
			sb.AppendLine(string.Format("TGT_MailboxDataMovedRecentInterval: {0} bytes = {1} KB = {2} MB", this.TGT_MailboxDataMovedRecentInterval, this.TGT_MailboxDataMovedRecentInterval / 1024, this.TGT_MailboxDataMovedRecentInterval / (1024 * 1024)));
			sb.AppendLine(string.Format("NEW_NumMessagesMissingBody: {0}", this.NEW_NumMessagesMissingBody));
			return sb.ToString();
		}

		public string PrintErrors()
		{
			StringBuilder sb = new StringBuilder();
			if (!this.IsValid)
			{
				// The validation text starts with its own line break, so its sentences begin on
				// the line after the label.
				sb.AppendLine(string.Format("Validation Error: {0}", ValidationErrorMessage));
			}

			if (!string.IsNullOrEmpty(ErrorSummary))
			{
				sb.AppendLine("ErrorSummary:");
				sb.AppendLine(ErrorSummary);
			}

			return sb.ToString();
		}
		/// <summary>
		/// Always writes the heading; when ErrorDetails is null, only an empty line follows it.
		/// </summary>
		public string PrintErrorDetails()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Error Details:");
			sb.AppendLine(ErrorDetails);

			return sb.ToString();
		}
		public string PrintSnapshots()
		{
			StringBuilder sb = new StringBuilder();
			// A snapshot is shown whenever it is not null, so an empty string still prints its
			// heading; the fallback sentence appears only when all seven are null.
			if (this.SNAPSHOT_SourceMailbox != null)
			{
				sb.AppendLine("Source Mailbox Snapshot:");
				sb.AppendLine(SNAPSHOT_SourceMailbox);
				sb.AppendLine();
			}
			if (this.SNAPSHOT_SourceMailboxByType != null)
			{
				sb.AppendLine("Source Mailbox Snapshot By Type:");
				sb.AppendLine(SNAPSHOT_SourceMailboxByType);
				sb.AppendLine();
			}
			if (this.SNAPSHOT_DestinationMailboxPre != null)
			{
				sb.AppendLine("Destination Mailbox PreSnapshot:");
				sb.AppendLine(SNAPSHOT_DestinationMailboxPre);
				sb.AppendLine();
			}
			if (this.SNAPSHOT_DestinationMailboxByTypePre != null)
			{
				sb.AppendLine("Destination Mailbox Pre Snapshot By Type:");
				sb.AppendLine(SNAPSHOT_DestinationMailboxByTypePre);
				sb.AppendLine();
			}
			if (this.SNAPSHOT_DestinationMailboxPost != null)
			{
				sb.AppendLine("Destination Mailbox Post Snapshot:");
				sb.AppendLine(this.SNAPSHOT_DestinationMailboxPost);
				sb.AppendLine();
			}
			if (this.SNAPSHOT_DestinationMailboxByTypePost != null)
			{
				sb.AppendLine("Destination Mailbox Post Snapshot By Type:");
				sb.AppendLine(this.SNAPSHOT_DestinationMailboxByTypePost);
				sb.AppendLine();
			}

			if (this.SNAPSHOT_SourceDestDiff != null)
			{
				sb.AppendLine("Source to Dest Diff:");
				sb.AppendLine(this.SNAPSHOT_SourceDestDiff);
				sb.AppendLine();
			}
			if (sb.Length == 0)
			{
				sb.Append("Snapshots are empty.");
			}
			return sb.ToString();
		}
		public string PrintMigrationTrace()
		{
			StringBuilder sb = new StringBuilder();
			// Returns an empty string when there is no trace text.
			if (!string.IsNullOrEmpty(this.TRACE_Migration))
			{
				sb.AppendLine("Migration Trace:");
				sb.AppendLine(this.TRACE_Migration);
				sb.AppendLine();
			}
			return sb.ToString();
		}
		public string PrintAll()
		{
			return PrintAll(true, true);
		}
		/// <summary>
		/// Numbers and snapshots can be left out, but the error section and the migration trace are
		/// always appended, each followed by an extra line break from AppendLine.
		/// </summary>
		public string PrintAll(bool includeData = true, bool includeSnapshots = true)
		{
			StringBuilder sb = new StringBuilder();
			if (includeData)
			{
				sb.AppendLine(PrintNumbers());
			}
			sb.AppendLine(PrintErrors());
			if (includeSnapshots)
			{
				sb.AppendLine(PrintSnapshots());
			}
			sb.AppendLine(PrintMigrationTrace());
			return sb.ToString();
		}
		#endregion
	}
}
