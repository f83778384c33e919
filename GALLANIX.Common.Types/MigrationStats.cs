/*
 * Serializable counters describing a migration run. MigrationStats holds plain integer counts for
 * source size, destination item totals before and after, and success or failure at item, folder,
 * batch and mailbox level, with two values computed from stored counts rather than stored.
 * MigrationStatsByType adds string-keyed breakdowns of the same kinds of figures, nested one level
 * deeper for folders.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.Common.Types {
    [Serializable]
    public class MigrationStats {
        public int NEW_NumSourceItems { get; set; }
        public int NEW_NumSourceFolders { get; set; }
        public int NEW_NumDestinationItemsPre { get; set; }
        public int NEW_NumDestinationItemsPost { get; set; }
        /// <summary>
        /// Growth of the destination: Pre 40 and Post 100 give 60; the result is negative if the
        /// post count is lower.
        /// </summary>
        public int NEW_NumDestinationItemsDiff {
            get {
                return this.NEW_NumDestinationItemsPost - this.NEW_NumDestinationItemsPre;
            }
        }
        public int NEW_NumItemsSuccess { get; set; }
        public int NEW_NumItemsMigrated { get; set; }
        public int NEW_NumItemsReplaced { get; set; }
        public int NEW_NumItemsDeleted { get; set; }
        public int NEW_NumItemsSkipped { get; set; }
        /// <summary>
        /// Skipped items are subtracted from successes: 50 successes with 5 skipped give 45.
        /// </summary>
        public int NEW_NumItemsCompleted {
            get {
                return this.NEW_NumItemsSuccess - this.NEW_NumItemsSkipped;
            }
        }
        public int NEW_NumItemsFail { get; set; }
        public int NEW_NumItemsFailUnexpected { get; set; }
        public int NEW_NumItemsFailExpected { get; set; }
        public int NEW_NumFoldersSuccess { get; set; }
        public int NEW_NumBatchesFail { get; set; }
        public int NEW_NumFolderContentFail { get; set; }
        public int NEW_NumFoldersFail { get; set; }
        public int NEW_NumMailboxesFail { get; set; }
        public int TODATE_NumItemsMigrated { get; set; }
        public int TODATE_PreviousNumItemsMigrated { get; set; }
        public int NEW_NumMessagesMissingBody { get; set; }

        public MigrationStats() {

        }
    }

    [Serializable]
    public class MigrationStatsByType : MigrationStats {
        public Dictionary<string, Int64> MailboxCountByTypeSource { get; set; }
        public Dictionary<string, Int64> MovedCountByType { get; set; }
        /// <summary>
        /// Each outer key maps to an inner string-keyed table of counts; the caller must create
        /// both levels.
        /// </summary>
        public Dictionary<string, Dictionary<string, Int64>> FolderDictCountByTypeSource { get; set; }
        public Dictionary<string, Int64> MailboxCountByTypeDestPre { get; set; }
        public Dictionary<string, Dictionary<string, Int64>> FolderDictCountByTypeDestPre { get; set; }
        public Dictionary<string, Int64> MailboxCountByTypeDestPost { get; set; }
        public Dictionary<string, Dictionary<string, Int64>> FolderDictCountByTypeDestPost { get; set; }

        public Dictionary<string, Int64> ErrorsByType { get; set; }
        public Dictionary<string, Int64> ErrorsExpectedByType { get; set; }
        public Dictionary<string, Int64> ErrorsUnexpectedByType { get; set; }

        /// <summary>
        /// Leaves every dictionary null, so callers must assign them before adding entries.
        /// </summary>
        public MigrationStatsByType() {

        }
    }

}
