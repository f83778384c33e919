/*
 * Holds an operating system's name, service pack text and version, and formats them as one line
 * separated by spaces.
 */
using System;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class OSInfo
    {
        public string Name { get; set; }
        public string ServicePacks { get; set; }
        public Version Version { get; set; }

        public override string ToString() { return string.Format("{0} {1} {2}", this.Name, this.ServicePacks, this.Version); }
    }
}
