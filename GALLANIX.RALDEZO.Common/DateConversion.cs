using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using GALLANIX.Common.Types;

namespace GALLANIX.RALDEZO.Common
{
    [SuppressMessage("ReSharper", "LocalizableElement")]
    public static class DateConversion
    {
        /// <summary>
        /// Returns a DateTime marked as a UTC full timestamp.
        /// </summary>
        /// <param name="utcDateTime">Any DateTime</param>
        /// <returns>A UTC DateTime</returns>
        public static DateTime SetUtc(DateTime utcDateTime)
        {
            // Only the Kind flag changes; the ticks are kept as they are. For example, 10:00 Local
            // becomes 10:00 UTC and is not shifted by the offset.
            return utcDateTime.Kind != DateTimeKind.Utc 
                ? new DateTime(utcDateTime.Ticks, DateTimeKind.Utc) 
                : utcDateTime;
        }

        /// <summary>
        /// Returns a DateTime marked as a local (user timezone) full timestamp.
        /// </summary>
        /// <param name="utcDateTime">Any DateTime</param>
        /// <returns>A local DateTime</returns>
        public static DateTime SetLocal(DateTime utcDateTime)
        {
            return utcDateTime.Kind != DateTimeKind.Local 
                ? new DateTime(utcDateTime.Ticks, DateTimeKind.Local)
                : utcDateTime;
        }

        public static DateTime SetUnspecified(DateTime utcDateTime)
        {
            // FromUtc relies on this so that later ConvertTimeToUtc calls treat the result as a
            // wall-clock time rather than as UTC.
            return utcDateTime.Kind != DateTimeKind.Unspecified
                ? new DateTime(utcDateTime.Ticks, DateTimeKind.Unspecified)
                : utcDateTime;
        }

        /// <summary>
        /// Converts string into UTC DateTime.  Does conversion if the string is an unspecified local date,
        /// returns the parsed date if it is already a full timestamp.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static DateTime ParseUtc(string date)
        {
            // AssumeLocal applies only when the string has no offset; AdjustToUniversal then
            // converts either kind to UTC. "2020-01-01T10:00+02:00" gives 08:00 UTC.
            return SetUtc(DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal));
        }

        /// <summary>
        /// Formats a UTC date as a short time in the given timezone.
        /// </summary>
        /// <param name="utcDate"></param>
        /// <param name="timezone"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public static string ToShortTime(DateTime utcDate, TimeZoneInfo timezone, CultureInfo culture = null)
        {
            try
            {
                culture = culture ?? CultureInfo.InvariantCulture;

                DateTime converted = TimeZoneInfo.ConvertTimeFromUtc(utcDate, timezone);

                // "t" is the culture's short time pattern. Under the invariant culture, 15:05
                // formats as "15:05".
                return string.Format(culture, "{0:t}", converted);
            }
            catch
            {
                // Any failure, such as a null zone or a Local-kind input, falls back to formatting
                // the unconverted UTC value without a zone label.
                return string.Format(culture, "{0:t}", utcDate);
            }
        }

        /// <summary>
        /// Formats a UTC date as a short date in the given timezone.
        /// </summary>
        /// <param name="utcDate"></param>
        /// <param name="timezone"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public static string ToShortDate(DateTime utcDate, TimeZoneInfo timezone, CultureInfo culture = null)
        {
            try
            {
                culture = culture ?? CultureInfo.InvariantCulture;

                DateTime converted = TimeZoneInfo.ConvertTimeFromUtc(utcDate, timezone);

                return string.Format(culture, "{0:d}", converted);
            }
            catch
            {
                return string.Format(culture, "{0:d}", utcDate);
            }
        }

        /// <summary>
        /// Formats a UTC date as a general date and time in the given timezone, followed by the timezone abbreviation.
        /// </summary>
        /// <param name="utcDate"></param>
        /// <param name="timezone"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public static string ToFullDate(DateTime utcDate, TimeZoneInfo timezone, CultureInfo culture = null)
        {
            try
            {
                culture = culture ?? CultureInfo.InvariantCulture;

                DateTime converted = TimeZoneInfo.ConvertTimeFromUtc(utcDate, timezone);
                // An unmapped zone gets its localized display name as the suffix, not an
                // abbreviation.
                return string.Format(culture
                    , "{0:g} {1}"
                    , converted
                    , TimeZoneAbbreviation(timezone, culture));
            }
            catch
            {
                return string.Format(culture, "{0:g} {1}", utcDate, "UTC");
            }
        }

        /// <summary>
        /// Takes the client locale to use culture specific formatting in a friendly date/time string format
        /// </summary>
        /// <param name="utcDate"></param>
        /// <param name="timezone"></param>
        /// <param name="cultureName"></param>
        /// <returns></returns>
        public static string ToFullDateFriendly(DateTime utcDate, TimeZoneInfo timezone, string cultureName)
        {
            return ToFullDateFriendly(utcDate, timezone, ParseCulture(cultureName));
        }

        /// <summary>
        /// Formats the date to be a friendly representation of the date.
        /// </summary>
        /// <param name="utcDate"></param>
        /// <param name="timezone"></param>
        /// <param name="culture"></param>
        /// <returns>if English: 'Mon, Feb 01 at 03:11PM' -or- 'Wed, 24 Dec 2008 2:35 PM'</returns>
        public static string ToFullDateFriendly(DateTime utcDate, TimeZoneInfo timezone, CultureInfo culture)
        {
            try
            {
                culture = culture ?? CultureInfo.InvariantCulture;

                // A null zone formats the UTC value, but TimeZoneAbbreviation then dereferences
                // null, so the catch below produces the "UTC" output.
                DateTime timezoneDateTime = timezone != null ? TimeZoneInfo.ConvertTimeFromUtc(utcDate, timezone) : utcDate;

                // Any English culture, not only en-US, gets the fixed month/day pattern without
                // the year. Other cultures use their long "F" pattern.
                if (culture.TwoLetterISOLanguageName == "en")
                {
                    //"Mon, Feb 01 at 03:11PM"
                    return string.Format(culture, "{0:ddd, MMM dd} at {0:hh:mm} {0:tt} {1}", timezoneDateTime, TimeZoneAbbreviation(timezone, culture));
                }

                return string.Format(culture, "{0:F} {1}", timezoneDateTime, TimeZoneAbbreviation(timezone, culture));
            }
            catch
            {
                // culture is already non-null here unless the null-coalescing line itself failed.
                return string.Format(culture, "{0:F} UTC", utcDate);
            }
        }

        /// <summary>
        /// Converts the date from a time zone to another time zone and returns the date and the time zone offset from UTC.
        /// </summary>
        /// <param name="utcDate"></param>
        /// <param name="timeZone"></param>
        /// <returns></returns>
        public static Tuple<DateTime, TimeSpan> TimeZoneDateTimeAndOffset(DateTime utcDate, TimeZoneInfo timeZone)
        {
            try
            {
                // The offset in force at that instant, daylight saving included: Pacific in July
                // gives -7h.
                return Tuple.Create(TimeZoneInfo.ConvertTimeFromUtc(utcDate, timeZone), timeZone.GetUtcOffset(SetUtc(utcDate)));
            }
            catch
            {
                return Tuple.Create(utcDate, TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Converts from UTC to West Coast. A UTC date accepted and converts to West Coast time whether it's in DST or not...
        /// </summary>
        /// <param name="utcDate"></param>
        /// <returns></returns>
        public static DateTime UtcToPst(DateTime utcDate)
        {
            // The result has Unspecified kind, so it is not treated as machine-local time later.
            return FromUtc(utcDate, _westCoastTimeZone);
        }

        /// <summary>
        /// Converts from west coast to UTC. A Pacific/West Coast date is accepted and converts it to UTC whether or not in DST mode...
        /// </summary>
        /// <param name="westCoastDate"></param>
        /// <returns></returns>
        public static DateTime PstToUtc(DateTime westCoastDate)
        {
            // Throws if the input Kind is Utc or Local and does not match the zone. Invalid wall
            // times during the spring-forward gap also throw.
            return TimeZoneInfo.ConvertTimeToUtc(westCoastDate, _westCoastTimeZone);
        }

        /// <summary>
        /// Converts to a UTC date from passed timezone.
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="timezone"></param>
        /// <returns></returns>
        public static DateTime ToUtc(DateTime dateTime, TimeZoneInfo timezone)
        {
            return TimeZoneInfo.ConvertTimeToUtc(dateTime, timezone);
        }

        /// <summary>
        /// Converts from utc to the passed timezone.
        /// </summary>
        /// <param name="utcDate"></param>
        /// <param name="timezone"></param>
        /// <returns></returns>
        public static DateTime FromUtc(DateTime utcDate, TimeZoneInfo timezone)
        {
            return SetUnspecified(TimeZoneInfo.ConvertTimeFromUtc(utcDate, timezone));
        }

        /// <summary>
        /// Converts date between chosen timezones
        /// </summary>
        /// <param name="date"></param>
        /// <param name="fromTimezone"></param>
        /// <param name="toTimezone"></param>
        /// <returns></returns>
        public static DateTime ConvertTime(DateTime date, TimeZoneInfo fromTimezone, TimeZoneInfo toTimezone)
        {
            return TimeZoneInfo.ConvertTime(date, fromTimezone, toTimezone);
        }

        /// <summary>
        /// Parse ASDT ("yyyyMMddTHHmmss") date parameter into DateTime?
        /// </summary>
        public static DateTime? ParseAsdt(string asdt)
        {
            if (!string.IsNullOrEmpty(asdt))
            {
                try
                {
                    string fixedString = asdt;

                    // At least 15 characters are needed for the compact "yyyyMMddTHHmmss" form.
                    // Shorter inputs return null even if they are otherwise valid dates.
                    if (fixedString.Length < 15)
                    {
                        return null;
                    }

                    // Only the compact form, with 'T' at index 8, is rewritten. A string already
                    // in ISO form, with 'T' at index 10, goes to Parse unchanged.
                    if (fixedString[10] != 'T'
                        && fixedString[8] == 'T')
                    {
                        // The "Z" suffix makes Parse treat the value as UTC and convert it to
                        // machine-local time, so the result has Local kind.
                        fixedString =
                            $"{asdt.Substring(0, 4)}-{asdt.Substring(4, 2)}-{asdt.Substring(6, 2)}T" +
                            $"{asdt.Substring(9, 2)}:{asdt.Substring(11, 2)}:{asdt.Substring(13, 2)}" +
                            ".000Z";
                    }

                    // Only FormatException is caught. Other exceptions from Parse propagate.
                    return DateTime.Parse(fixedString, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the Windows standard timezone given a well known id.
        /// </summary>
        /// <param name="timezoneId"></param>
        /// <returns></returns>
        public static TimeZoneInfo TimeZoneFromId(string timezoneId)
        {
            if (timezoneId == null) throw new ArgumentNullException("timezoneId");

            // The comparison is exact and case-sensitive against the ids present on this machine.
            var matchingTimezone = AllTimeZones.FirstOrDefault(tz => tz.Id == timezoneId);

            if (matchingTimezone == null)
            {
                throw new KeyNotFoundException("Invalid Time Zone Id: " + timezoneId);
            }

            return matchingTimezone;
        }

        /// <summary>
        /// Parses the specific culture or next closest regional culture.  Who names this stuff...
        /// </summary>
        /// <param name="cultureName"></param>
        /// <returns></returns>
        public static CultureInfo ParseCulture(string cultureName)
        {
            if (!string.IsNullOrWhiteSpace(cultureName))
            {
                // The first pass is a case-insensitive exact match, for example "EN-gb" finding
                // en-GB.
                var culture = AllCultures.FirstOrDefault(ci => String.Compare(cultureName, ci.Name, StringComparison.OrdinalIgnoreCase) == 0);

                if (culture != null) return culture;

                // The fallback is the neutral language culture. "fr-XX" falls back to "fr", and a
                // one-character name never matches "N/A".
                var twoLetters = cultureName.Length >= 2 ? cultureName.Substring(0, 2) : "N/A";

                culture = AllCultures.FirstOrDefault(ci => String.Compare(twoLetters, ci.Name, StringComparison.OrdinalIgnoreCase) == 0);

                if (culture != null) return culture;
            }

            // Null, blank or unmatched names fall back to en-US, not the invariant culture.
            return EnUs;
        }

        /// <summary>
        /// This is resolved once when the type initializes. If the id is missing on the host, the
        /// type fails to load.
        /// </summary>
        static readonly TimeZoneInfo _westCoastTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time");
        public static TimeZoneInfo Pst
        {
            get { return _westCoastTimeZone; }
        }

        private static readonly TimeZoneInfo[] AllTimeZones = TimeZoneInfo.GetSystemTimeZones().ToArray();
        private static readonly CultureInfo[] AllCultures = CultureInfo.GetCultures(CultureTypes.AllCultures);
        private static readonly CultureInfo EnUs = new CultureInfo("en-US");

        /// <summary>
        /// Returns a timezone abbreviation consistantly.  Standard windows timezone names are not fun to read.
        /// </summary>
        /// <param name="timezone"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        static string TimeZoneAbbreviation(TimeZoneInfo timezone, CultureInfo culture)
        {
            // timezone must be non-null; callers rely on their catch blocks when it is null.
            switch (timezone.Id)
            {
                case "Hawaiian Standard Time": return "HI Time";
                case "Alaskan Standard Time": return "AK Time";
                case "Pacific Standard Time": return "PST";
                case "US Mountain Standard Time": return "AZ Time";
                case "Mountain Standard Time": return "MST";
                case "Central Standard Time": return "CST";
                case "Eastern Standard Time": return "EST";
                case "W. Australia Standard Time": return "AWT";
                case "Cen. Australia Standard Time": return "ACT";
                // Both eastern Australian ids share one label even though their daylight rules
                // differ.
                case "E. Australia Standard Time":
                case "AUS Eastern Standard Time":
                    return "AET";
                default:
                    return TimeZoneLocalizationInfo.DisplayName(culture, timezone);
            }
        }

        public static int DifferenceInMonths(DateTime date1, DateTime date2)
        {
            // Only calendar months are counted and days are ignored. Jan 31 to Feb 1 gives 1, and
            // the result is negative when date1 is earlier.
            return (date1.Year - date2.Year) * 12 + date1.Month - date2.Month;
        }
    }
}
