namespace BravoTro.MigrationAssistant.Common.Properties
{
    /// <summary>
    /// Event ids logged with an exception.
    /// </summary>
    public enum ExceptionIDs
    {
        CALL_FAILED = 1200
    }
}
