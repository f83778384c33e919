/*
 * Holds the section-wide optional update interval. ConvertConfiguration applies it to any counter
 * that does not set its own.
 */
using System;
using System.Configuration;

namespace GALLANIX.RALDEZO.Common.PerfCounters.Config
{
    public sealed class SettingsConfigElement : ConfigurationElement
    {
        /// <summary>
        /// Optional
        /// </summary>
        [ConfigurationProperty("updateInterval", IsRequired = false)]
        public TimeSpan? UpdateInterval
        {
            get { return (TimeSpan?)this["updateInterval"]; }
            set { this["updateInterval"] = value; }
        }
    }
}
