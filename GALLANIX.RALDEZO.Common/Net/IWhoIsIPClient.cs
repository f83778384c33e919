namespace GALLANIX.RALDEZO.Common.Net
{
    /**
     * Gets your external IP address, from the platform we are running on.
     */
    public interface IWhoIsIPClient
    {
        /// <summary>
        /// Synchronous, so the calling thread waits on a network lookup.
        /// </summary>
        string GetMyIP();
    }
}
