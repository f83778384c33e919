namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Helper enum that holds email servers that we either aear often consider interesting. 
    /// </summary>
    public enum EmailServerType
    {
        /// <summary>
        /// Unknown is zero, so an unset value reads as Unknown; the rest number explicitly.
        /// </summary>
        Unknown = 0,
        ActiveSync = 1,
        Pop = 2,
        Imap = 3,
        Exchange2003 = 4,
        Exchange2007 = 5,
        Exchange2010 = 6,
        Hotmail = 7,
    }
}
