/*
 * Holds the minimum and advisory build numbers for each Outlook release and install type, with
 * defaults set in the constructor.
 */
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Defines the required versions for the migration solution
    /// </summary>
    [DataContract(Namespace = "")]
    public class MinVersionRequirements
    {
        /// <summary>
        /// Field names are the XML element names, so renaming one breaks matching with the other
        /// side.
        /// </summary>
        [DataMember]
        public int MinimumToWork2016Msi;

        [DataMember]
        public int AdvisoryVersion2016Msi;

        [DataMember]
        public int MinimumToWork2016Subscription;

        [DataMember]
        public int Advisory2016Subscription;

        [DataMember]
        public int MinimumToWork2013;

        [DataMember]
        public int Advisory2013;

        [DataMember]
        public int MinimumToWork2010;

        [DataMember]
        public int Advisory2010;

        [DataMember]
        public int MinimumToWork2007;

        [DataMember]
        public int Advisory2007;

        /// <summary>
        /// These defaults apply only to instances built in code. Deserialization skips
        /// constructors, so a received object carries only the sent values, and any missing int
        /// reads 0.
        /// </summary>
        public MinVersionRequirements()
        {
            MinimumToWork2007 = 9999999;
            Advisory2007 = 9999999;
            // In each release pair the minimum is below the advisory value, such as 7164 and 7188;
            // the 2007 pair uses 9999999 for both.
            MinimumToWork2010 = 7164;
            Advisory2010 = 7188;
            MinimumToWork2013 = 4779;
            Advisory2013 = 4963;
            MinimumToWork2016Msi = 4312;
            AdvisoryVersion2016Msi = 4588;
            MinimumToWork2016Subscription = 6568;
            Advisory2016Subscription = 7766;
        }
    }
}
