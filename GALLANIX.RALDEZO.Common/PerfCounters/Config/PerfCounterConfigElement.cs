/*
 * Maps one counter entry of the perfCounterMonitor configuration section to typed properties.
 * Category and name are required. Instance, display name and update interval are optional. Empty
 * and whitespace-only text values are normalised so callers can tell "not given" (null) apart from
 * "explicitly blank" (empty string).
 */
using System;
using System.Configuration;
using GALLANIX.Common.Configuration;

namespace GALLANIX.RALDEZO.Common.PerfCounters.Config
{
    public sealed class PerfCounterConfigElement : ConfigurationElement, IConfigKey
    {
        /// <summary>
        /// Key joins category, name and instance with '|'. An empty instance reads back as null and
        /// concatenates as nothing, so category "Processor", name "% Processor Time" and no
        /// instance gives "Processor|% Processor Time|".
        /// </summary>
        string IConfigKey.Key => this.Category + "|" + this.Name + "|" + this.Instance;

        /// <summary>
        /// Required
        /// </summary>
        [ConfigurationProperty("category", IsRequired = true)]
        public string Category
        {
            get { return (string)this["category"]; }
            set { this["category"] = value; }
        }

        /// <summary>
        /// Required
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        /// <summary>
        /// Optional
        /// </summary>
        [ConfigurationProperty("instance", IsRequired = false)]
        public string Instance
        {
            get { return ReturnNullForEmptyString((string)this["instance"]); }
            set { this["instance"] = value; }
        }

        /// <summary>
        /// Optional
        /// </summary>
        [ConfigurationProperty("displayName", IsRequired = false)]
        public string DisplayName
        {
            get { return ReturnNullForEmptyString((string)this["displayName"]); }
            set { this["displayName"] = value; }
        }

        /// <summary>
        /// Optional
        /// </summary>
        [ConfigurationProperty("updateInterval", IsRequired = false)]
        public TimeSpan? UpdateInterval
        {
            get { return (TimeSpan?)this["updateInterval"]; }
            set { this["updateInterval"] = value; }
        }

        /// <summary>
        /// Null or "" becomes null, meaning "not set". A whitespace-only value such as "  " becomes
        /// "", which the analytics agent turns into an explicit "no instance". Any other value is
        /// returned unchanged.
        /// </summary>
        private static string ReturnNullForEmptyString(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return value;
        }
    }
}
