/*
 * Reports one measurement for a user and PC token pair, putting title, description, integer value
 * and timestamp directly on the request instead of nesting a Measurement.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    public class MeasurementReportRequest : RequestMessage
    {
        [DataMember]
        public Guid UserToken;
        [DataMember]
        public Guid PCToken;
        [DataMember]
        public DateTime MeasurementDateTime;
        [DataMember]
        public string MeasurementTitle;
        [DataMember]
        public string MeasurementDescription;
        /// <summary>
        /// An int, so a fractional value cannot be carried and has to be converted before it is
        /// passed in.
        /// </summary>
        [DataMember]
        public int MeasurementValue;

        public MeasurementReportRequest(Guid gUserToken, Guid gPCToken) : base()
        {
            UserToken = gUserToken;
            PCToken = gPCToken;
        }

        public MeasurementReportRequest(Guid gUserToken, Guid gPCToken, string title, string description, int value, DateTime measurementDateTime)
            : this(gUserToken, gPCToken)
        {
            this.MeasurementDateTime = measurementDateTime;
            this.MeasurementTitle = title;
            this.MeasurementDescription = description;
            this.MeasurementValue = value;
         }

        /// <summary>
        /// Stamps the request with DateTime.UtcNow at construction, so the time is when the request
        /// was built, not when it is sent.
        /// </summary>
        public MeasurementReportRequest(Guid gUserToken, Guid gPCToken, string title, string description, int value) 
            : this(gUserToken, gPCToken, title, description, value, DateTime.UtcNow)
        {
        }
    }


}
