using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace GALLANIX.Common.Configuration
{
    /// <summary>
    /// A configuration collection of elements keyed by IConfigKey.Key (add/remove/clear).
    /// </summary>
    public class ConfigCollection<T> : ConfigurationElementCollection, IEnumerable<T>
        where T : ConfigurationElement, IConfigKey, new()
    {
        public void Add(T element)
        {
            BaseAdd(element);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new T();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((IConfigKey)element).Key;
        }

        public new IEnumerator<T> GetEnumerator()
        {
            return this.OfType<T>().GetEnumerator();
        }
    }
}
