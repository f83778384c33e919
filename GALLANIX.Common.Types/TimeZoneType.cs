namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Based on the MT values for TimeZone during BM
    /// </summary>
    /// <remarks>
    /// Ours was just created as a guess based on the inbound reverse engineered codes.
    /// </remarks>
    public enum TimeZoneType
    {
        //// in order from west->east is this not readable that way
        UTC1000Hawaii = 772370000,
        /// <summary>
        /// Declared in order from west to east, but Mountain Time is 772370004 and Arizona
        /// 772370003, so numeric order does not follow declaration order; keep each value bound to
        /// its zone.
        /// </summary>
        UTC0900Alaska = 772370001,
        UTC0800PacificTime = 772370002,
        UTC0700MountainTime = 772370004,
        UTC0700Arizona = 772370003,
        UTC0600CentralTime = 772370005,
        UTC0500EasternTime = 772370006
    }

    /*UTC -10:00 - Hawaii
        UTC -09:00 - Alaska
        UTC -08:00 - Pacific Time (US & Canada); Baja California
        UTC -07:00 - Mountain Time (US & Canada)
        UTC -07:00 - Arizona
        UTC -06:00 - Central Time (US & Canada)
        UTC -05:00 - Eastern Time (US & Canada)*/
}
