namespace GALLANIX.Common.Types 
{
    public enum EmailProtocol
    {
        /// <summary>
        /// Values are explicit, so new protocols should take the next free number, 13.
        /// </summary>
        Unknown = 0,
        Pop = 1,
        Imap = 2,
        Webdav = 3,
        EWS = 4,
        ActiveSync = 5,
        GoogleApis = 6,
        FileSystem = 7,
        MimeStream = 8,
        CPanel = 9,
        ImapWithDav = 10,
        ImapWithActiveSync = 11,
        Smtp = 12
    }
}
