namespace GALLANIX.RALDEZO.DNS.Query
{
    /// <summary>
    /// DNS Class, used in all records to defines the protocol family being used.
    /// </summary>
    public enum Class : ushort
    {
        /// <summary>
        /// Means the protocol is used at the internet.
        /// </summary>
        IN = 0x0001,
        /// <summary>
        /// No longer in use, used meant the CSNET protocol.
        /// </summary>
        CS = 0x0002,
        /// <summary>
        /// Means the protocol is the chaos network protocol.
        /// </summary>
        CH = 0x0003,
        /// <summary>
        /// Means the protoco is the Hesiod protocol.
        /// </summary>
        HS = 0x0004
    }
}
