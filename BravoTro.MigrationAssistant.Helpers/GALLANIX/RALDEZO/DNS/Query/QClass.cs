namespace GALLANIX.RALDEZO.DNS.Query
{
    /// <summary>
    /// QClass DNS field, used only in questions.
    /// </summary>
    public enum QClass : ushort
    {
        /// <summary>
        /// Means the query we are requesting is for the internet
        /// </summary>
        IN = 0x0001,

        /// <summary>
        /// No longer used, Class CSNET
        /// </summary>
        CS = 0x0002,

        /// <summary>
        /// Requesting the chaos network
        /// </summary>
        CH = 0x0003,

        /// <summary>
        /// Requesting Hesiod
        /// </summary>
        HS = 0x0004,

        /// <summary>
        /// Requeting any class of query
        /// </summary>
        ANY = 0x00ff
    }
}
