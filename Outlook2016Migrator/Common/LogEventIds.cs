namespace Common
{
    /// <summary>
    /// Event id of the migrator's trace lines.
    /// </summary>
    public enum DebugLogging
    {
        TRACE = 0
    }

    /// <summary>
    /// Event ids the migrator logs its failures to log on to the source and destination profiles
    /// under.
    /// </summary>
    public enum MigrationError
    {
        ECODE_SOURCE_LOGON_TIMEOUT_ERROR = 2500,
        ECODE_SOURCE_LOGON_TIMEOUT_ERROR_RECOVERY = 2501,
        ECODE_SOURCE_LOGON_TIMEOUT_ERROR_RECOVERY_TIMEOUT = 2502,
        ECODE_SOURCE_LOGON_TIMEOUT_ERROR_OTHER = 2503,
        ECODE_ERROR_1_GETTING_SOURCE_DEFAULT_STORE = 2504,
        ECODE_DEST_LOGON_TIMEOUT_ERROR = 2510,
        ECODE_DEST_LOGON_TIMEOUT_ERROR_RECOVERY = 2511,
        ECODE_DEST_LOGON_TIMEOUT_ERROR_RECOVERY_TIMEOUT = 2512,
        ECODE_DEST_LOGON_TIMEOUT_ERROR_OTHER = 2513
    }

    /// <summary>
    /// Event ids of the migrator's unexpected exceptions.
    /// </summary>
    public enum Events
    {
        FirstChanceException = 2520
    }
}
