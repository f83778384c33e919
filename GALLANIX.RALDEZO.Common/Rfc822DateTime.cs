namespace GALLANIX.RALDEZO.Common
{
    /// <summary>
    /// Date and time as mail headers write them (RFC 822 / 5322), e.g. "Mon, 07 Jan 2019 13:05:09 +01:00";
    /// Util.FormatDateTimeForMime drops the offset's colon.
    /// </summary>
    public static class Rfc822DateTime
    {
        public const string Rfc822DateTimeFormat = "ddd, dd MMM yyyy HH:mm:ss zzz";
    }
}
