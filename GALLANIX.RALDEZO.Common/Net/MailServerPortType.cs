namespace GALLANIX.RALDEZO.Common.Net
{
    /// <summary>
    /// The protocol prefixes of mail server URIs, with and without "://" (as Util.ConvertToPopUrl
    /// and ConvertToImapUrl write them).
    /// </summary>
    public static class MailServerPortType
    {
        public const string ExchangeOnlineExternal = "exchangeonline";
        public const string ImapExternal = "imap";
        public const string PopExternal = "pop";
        public const string SmtpExternal = "smtp";

        public const string ImapExternalScheme = ImapExternal + "://";
        public const string PopExternalScheme = PopExternal + "://";
        public const string SmtpExternalScheme = SmtpExternal + "://";
    }
}
