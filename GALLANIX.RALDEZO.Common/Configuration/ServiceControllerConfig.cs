using System;
using System.Configuration;

namespace GALLANIX.Common.Configuration
{
    /// <summary>
    /// The "serviceController" section: the microservices a ServiceController runs, e.g.
    /// &lt;services&gt;&lt;add name="Poller" type="Namespace.Poller, Assembly" instances="2" /&gt;&lt;/services&gt;.
    /// </summary>
    public sealed class ServiceControllerConfig : ConfigurationSection
    {
        /// <summary>
        /// Read once, on first use; null when the section is missing.
        /// </summary>
        public static readonly Lazy<ServiceControllerConfig> Instance =
            new Lazy<ServiceControllerConfig>(() => (ServiceControllerConfig)ConfigurationManager.GetSection("serviceController"));

        [ConfigurationProperty("services", IsRequired = false)]
        [ConfigurationCollection(typeof(ConfigCollection<MicroserviceConfigElement>))]
        public ConfigCollection<MicroserviceConfigElement> Services
        {
            get { return (ConfigCollection<MicroserviceConfigElement>)this["services"]; }
            set { this["services"] = value; }
        }
    }

    public sealed class MicroserviceConfigElement : ConfigurationElement, IConfigKey
    {
        string IConfigKey.Key => Name;

        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        /// <summary>
        /// The assembly-qualified name of the IMicroservice class.
        /// </summary>
        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get { return (string)this["type"]; }
            set { this["type"] = value; }
        }

        [ConfigurationProperty("instances", IsRequired = false, DefaultValue = 1)]
        public int Instances
        {
            get { return (int)this["instances"]; }
            set { this["instances"] = value; }
        }

        [ConfigurationProperty("group", IsRequired = false)]
        public string Group
        {
            get { return (string)this["group"]; }
            set { this["group"] = value; }
        }

        [ConfigurationProperty("restartOnExit", IsRequired = false, DefaultValue = false)]
        public bool RestartOnExit
        {
            get { return (bool)this["restartOnExit"]; }
            set { this["restartOnExit"] = value; }
        }
    }
}
