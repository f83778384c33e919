namespace MigrationEngine
{
    /// <summary>
    /// Event ids the migration engine logs its store migration failures under.
    /// </summary>
    public enum LogEventIds
    {
        MigrationEngStoreNotSpecified = 2100,
        MigrationEngStoreNotFound = 2101,
        MigrationEngDstStoreCreationFailure = 2102,
        MigrationEngStoreFindSpecialFolders = 2103,
        MigrationEngStoreMigrationUncaughtComException = 2104,
        MigrationEngStoreMigrationUncaughtOtherException = 2105,
        BadStoreRefExDestStoreName = 2110,
        BadStoreRefExMigrateFrom = 2111,
        BadAccountRef = 2112
    }

    /// <summary>
    /// Event ids the migration engine logs its profile and session failures under.
    /// </summary>
    public enum LogEvents
    {
        MigrationEngineCheckingOpenStatusOfProfileFailed = 2200,
        MigrationEngineAttemptToUseExistingSessionFailed = 2201,
        MigrationEngineLogonToSourceProfileFailed = 2202,
        MigrationEngineExceptionEnumeratingStoreOnDesiredProfile = 2203,
        MigrationEngineExceptionInMatchingConnections = 2204,
        MigrationEngineExceptionInCheckingForIMAPOSTType = 2205,
        SourceScanFilteredFoldersException = 2206,
        DestScanFilteredFoldersException = 2207
    }

    /// <summary>
    /// Event ids the migration engine logs its settings migration failures under.
    /// </summary>
    public enum Error
    {
        ErrorMigratingCategories = 2300,
        ErrorMigratingCategoryList = 2301,
        ErrorMigratingCalendarOptions = 2302,
        ErrorMigratingCalendarOptionsAutoDecline = 2303,
        ErrorMigratingCalendarOptionsPublishMonths = 2304,
        ErrorMigratingCustomQuickSteps = 2305,
        ErrorMigratingJunkMailOptions = 2306,
        ErrorMigratingOofSettings = 2307,
        ErrorMigratingSearches = 2308,
        ErrorCountingFolderItems = 2309,
        ErrorDeletingExistingProfile = 2310
    }
}
