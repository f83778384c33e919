/*
 * Reports a profile and its store for a user and PC token pair: the names, the store type, and
 * optional size, rule and connection counts.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class PostProfileAndStoreRequest : RequestMessage
    {
        [DataMember]
        public Guid UserToken;
        [DataMember]
        public Guid PCToken;
        [DataMember]
        public string ProfileName;
        [DataMember]
        public string StoreName;
        [DataMember]
        public string StoreType;
        /// <summary>
        /// Nullable so that an unknown size or count can be sent as null instead of 0.
        /// </summary>
        [DataMember]
        public int? StoreSize;
        [DataMember]
        public int? NumberOfRules;
        [DataMember]
        public int? NumberOfAdditionalConnections;

        public PostProfileAndStoreRequest() : base()
        {
        }

        /// <summary>
        /// Copies every argument into its field unchanged; nothing is validated or defaulted.
        /// </summary>
        public PostProfileAndStoreRequest(Guid gUserToken, Guid gPCToken, string sProfileName, string sStoreName,
            string sStoreType, int? iStoreSize, int? iNumberOfRules, int? iNumberOfAdditionalConnections)
            : base()
        {
            this.UserToken = gUserToken;
            this.PCToken = gPCToken;
            this.ProfileName = sProfileName;
            this.StoreName = sStoreName;
            this.StoreType = sStoreType;
            this.StoreSize = iStoreSize;
            this.NumberOfRules = iNumberOfRules;
            this.NumberOfAdditionalConnections = iNumberOfAdditionalConnections;
        }
    }
}
