namespace GALLANIX.RALDEZO.DNS.Query
{
    /// <summary>
    /// Specifies the transport type of the query UDP/TCP
    /// </summary>
    public enum TransportType
    {
        /// <summary>
        /// UDP Transport
        /// </summary>
        Udp = 0,
        /// <summary>
        /// TCP Transport
        /// </summary>
        Tcp = 1 
    }
}
