namespace BravoTro.MigrationAssistant.ClientFramework
{
    /// <summary>
    /// Event ids of the messages logged about the external device events web service.
    /// </summary>
    public enum MessageIDs
    {
        UNKNOWN = 0,
        EXT_DEVICE_WEB_SERVICE_ERR = 1000511,
        EXT_DEVICE_WS_RETURN_ERROR = 1000512
    }
}
