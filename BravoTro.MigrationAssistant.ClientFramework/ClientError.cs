namespace BravoTro.MigrationAssistant.ClientFramework
{
    /// <summary>
    /// Event ids the client framework logs its failures under.
    /// </summary>
    public enum ClientError
    {
        CompilePCInventory = 1000080,
        VersionUnsetOutlook = 1000081,
        LogRetrievalError = 1000082,
        InactivityWaitException = 1000083
    }
}
