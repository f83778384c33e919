using System;
using System.Globalization;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// The usual time zone of each mailbox language's country, and a readable time zone name.
    /// A zone the machine does not know (by its Windows or its IANA id) is null.
    /// </summary>
    public static class TimeZoneLocalizationInfo
    {
        public static readonly TimeZoneInfo Danmark = Find("Romance Standard Time", "Europe/Copenhagen");
        public static readonly TimeZoneInfo Netherland = Find("W. Europe Standard Time", "Europe/Amsterdam");
        public static readonly TimeZoneInfo Finland = Find("FLE Standard Time", "Europe/Helsinki");
        public static readonly TimeZoneInfo France = Find("Romance Standard Time", "Europe/Paris");
        public static readonly TimeZoneInfo Germany = Find("W. Europe Standard Time", "Europe/Berlin");
        public static readonly TimeZoneInfo Bulgaria = Find("FLE Standard Time", "Europe/Sofia");
        public static readonly TimeZoneInfo Czech = Find("Central Europe Standard Time", "Europe/Prague");
        public static readonly TimeZoneInfo Estonia = Find("FLE Standard Time", "Europe/Tallinn");
        public static readonly TimeZoneInfo Greece = Find("GTB Standard Time", "Europe/Athens");
        public static readonly TimeZoneInfo Israel = Find("Israel Standard Time", "Asia/Jerusalem");
        public static readonly TimeZoneInfo Hungary = Find("Central Europe Standard Time", "Europe/Budapest");
        public static readonly TimeZoneInfo Italy = Find("W. Europe Standard Time", "Europe/Rome");
        public static readonly TimeZoneInfo Japan = Find("Tokyo Standard Time", "Asia/Tokyo");
        public static readonly TimeZoneInfo Korea = Find("Korea Standard Time", "Asia/Seoul");
        public static readonly TimeZoneInfo Latvia = Find("FLE Standard Time", "Europe/Riga");
        public static readonly TimeZoneInfo Norvway = Find("W. Europe Standard Time", "Europe/Oslo");
        public static readonly TimeZoneInfo Poland = Find("Central European Standard Time", "Europe/Warsaw");
        public static readonly TimeZoneInfo Portugual = Find("GMT Standard Time", "Europe/Lisbon");
        public static readonly TimeZoneInfo Slovenia = Find("Central European Standard Time", "Europe/Ljubljana");
        public static readonly TimeZoneInfo Spain = Find("Romance Standard Time", "Europe/Madrid");
        public static readonly TimeZoneInfo Sweeden = Find("W. Europe Standard Time", "Europe/Stockholm");
        public static readonly TimeZoneInfo Thailand = Find("SE Asia Standard Time", "Asia/Bangkok");
        public static readonly TimeZoneInfo Turkey = Find("Turkey Standard Time", "Europe/Istanbul");
        public static readonly TimeZoneInfo Ukraine = Find("FLE Standard Time", "Europe/Kiev");
        public static readonly TimeZoneInfo Vietnam = Find("SE Asia Standard Time", "Asia/Ho_Chi_Minh");

        /// <summary>
        /// The zone's display name; the culture is kept for callers that localise it.
        /// </summary>
        public static string DisplayName(CultureInfo culture, TimeZoneInfo timezone)
        {
            return timezone.DisplayName;
        }

        private static TimeZoneInfo Find(string windowsId, string ianaId)
        {
            foreach (var id in new[] { windowsId, ianaId })
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(id);
                }
                catch (Exception)
                {
                }
            }

            return null;
        }
    }
}
