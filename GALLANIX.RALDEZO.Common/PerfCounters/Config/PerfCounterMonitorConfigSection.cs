/*
 * Declares the perfCounterMonitor configuration section: an optional settings element holding the
 * global update interval, and an optional collection of counter entries.
 */
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using GALLANIX.Common.Configuration;

namespace GALLANIX.RALDEZO.Common.PerfCounters.Config
{
    public sealed class PerfCounterMonitorConfigSection : ConfigurationSection
    {
        /// <summary>
        /// The section is read from the application configuration on first access to Value and
        /// cached afterwards. If the section is absent, the value is null, which
        /// ConvertConfiguration treats as "no counters".
        /// </summary>
        internal static readonly Lazy<PerfCounterMonitorConfigSection> Instance =
            new Lazy<PerfCounterMonitorConfigSection>(() =>
            {
                return (PerfCounterMonitorConfigSection)ConfigurationManager.GetSection("perfCounterMonitor");
            });

        [ConfigurationProperty("settings", IsRequired = false)]
        public SettingsConfigElement Settings
        {
            get { return (SettingsConfigElement)this["settings"]; }
            set { this["settings"] = value; }
        }

        [ConfigurationProperty("counters", IsRequired = false, IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(ConfigCollection<PerfCounterConfigElement>))]
        public ConfigCollection<PerfCounterConfigElement> Counters
        {
            get { return (ConfigCollection<PerfCounterConfigElement>)this["counters"]; }
            set { this["counters"] = value; }
        }
    }
}
