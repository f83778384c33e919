namespace GALLANIX.Common.Types.Migration
{
    using System.Collections.Generic;

    /// <summary>
    /// Resolves Scenario 2 - Include Rollup counts in MigrationError
    /// <remarks>
    /// This class is designed to capture errors at all levels of the sync run
    /// and roll them up to the same place for consumption at the end of the job
    /// for determining what the action to take is.
    /// </remarks>
    /// </summary>
    public interface IMigrationErrorReport
    {
        #region Properties

        /// <summary>
        /// Gets or sets the full list of errors.
        /// </summary>
        List<MigrationError> AllErrors { get; set; }

        /// <summary>
        /// Gets or sets the item error concurrent bag.
        /// </summary>
        Dictionary<string, List<MigrationError>> ItemErrors { get; set; }

        /// <summary>
        /// Gets or sets the batch error concurrent bag.
        /// </summary>
        Dictionary<string, List<MigrationError>> BatchErrors { get; set; }

        /// <summary>
        /// Gets or sets the folder content error concurrent bag.
        /// </summary>
        Dictionary<string, List<MigrationError>> FolderContentErrors { get; set; }

        /// <summary>
        /// Gets or sets the folder error concurrent bag.
        /// </summary>
        Dictionary<string, List<MigrationError>> FolderErrors { get; set; }

        /// <summary>
        /// Gets or sets the mailbox error concurrent bag.
        /// </summary>
        Dictionary<string, List<MigrationError>> MailboxErrors { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Print an overview of all the errors in each dictionary
        /// </summary>
        string PrintErrorDetails();

        /// <summary>
        /// Print an overview of each dictionary
        /// </summary>
        string PrintSummary();

        /// <summary>
        /// Get total number of errors by level. It applies to all dictionaries.
        /// </summary>
        /// <param name="errorReport">sync run error report</param>
        /// <param name="level">migration error level</param>
        int GetTotalErrorsByLevel(IMigrationErrorReport errorReport, ErrorLevel level);
        #endregion
    }
}
