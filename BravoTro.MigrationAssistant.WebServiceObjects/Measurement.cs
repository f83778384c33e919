/*
 * A single named measurement with a description, a double value and the time it was taken; it has
 * no behavior beyond its fields.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    public class Measurement
    {
        [DataMember]
        public string Title;
        [DataMember]
        public string Description;
        [DataMember]
        public double Value;
        [DataMember]
        public DateTime MeasurementTime;

        public Measurement()
        {
        }
    }


}
