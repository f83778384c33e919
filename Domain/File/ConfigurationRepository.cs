/*
 * Implements the configuration lookup contract, but GetConfig returns null for every user.
 */
using System.IO;
using System.Xml.Serialization;
using Domain.Model;

namespace Domain.File {
    public class ConfigurationRepository : IConfigurationRepository {
        public Configuration GetConfig(string user = null) {
            return null;
        }
    }
}
