namespace SelleNo
{
    /// <summary>
    /// The tray app's side of the extractor (sklquery, see ExtractorProcess), which the service
    /// installs and keeps running. The tray app opens no channel to it, so when it exits there is
    /// nothing of its own left listening to close.
    /// </summary>
    public static class Extractor
    {
        public static void StopListening()
        {
        }
    }
}
