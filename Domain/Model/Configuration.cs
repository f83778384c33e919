/*
 * Holds XML-serializable settings: two optional date thresholds, size values, a destination
 * profile, scopes and a source store id.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Domain.Model {
    /// <summary>
    /// XmlSerializer writes both the public fields and the public read/write properties below.
    /// </summary>
    [Serializable, XmlType]
    public class Configuration {

        public DateTime? HistoricMailDateThreshold;
        public DateTime? HistoricAppointmentDateThreshold;

        public int MaxStoreSize { get; set; }
        public string DestinationProfile { get; set; }
        public List<string> Scopes { get; set; }
        public string SourceStoreId { get; set; }
        public int? MigratedMailSizeCutoff_KB;
    }
}
