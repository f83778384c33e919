namespace BravoTro.MigrationAssistant.Helpers.Logging
{
    /// <summary>
    /// Event ids the helpers log under, so their lines can be told apart in the log files.
    /// </summary>
    public enum LogEventId
    {
        ClientAppLog = 1000,
        ClientAppLogWarning = 1001,
        ClientAppLogFailedToCompleteAction = 1002,
        ServiceHelperStartServiceError = 1100,
        ServiceHelperStopServiceError = 1101,
        ServiceHelperRestartServiceError = 1102
    }
}
