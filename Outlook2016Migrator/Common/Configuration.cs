using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    ///     Contains all configuration items used by a single migration.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlType]
    public class Configuration
    {
        /// <summary>
        ///     What profile will be used to migrate to the destination environment.
        /// </summary>
        public string DestinationProfile { get; set; }

        /// <summary>
        /// The list of migration scopes to run; it has no default and stays null until it is set.
        /// </summary>
        public List<string> Scopes { get; set; }
        public int MaxStoreSize { get; set; }

        public string SourceStoreId { get; set; }

        public DateTime? HistoricMailDateThreshold;
        public DateTime? HistoricAppointmentDateThreshold;

        /// <summary>
        /// A nullable limit measured in kilobytes, as the name suffix shows.
        /// </summary>
        public int? MigratedMailSizeCutoff_KB;
        
    }
}
