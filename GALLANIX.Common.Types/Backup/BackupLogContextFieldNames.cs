/*
 * Fixed key names for values attached to backup log contexts; all are static, so the public
 * constructor is not needed to read them.
 */
namespace GALLANIX.Common.Types.Backup
{
    public class BackupLogContextFieldNames
    {
        public BackupLogContextFieldNames() { }

        public static readonly string ServiceId = "ServiceId";
        public static readonly string SubscriptionId = "SubscriptionId";
        public static readonly string SubscriptionType = "SubscriptionType";
        public static readonly string JobId = "JobId";
        public static readonly string JobType = "JobType";
        public static readonly string JobClassName = "JobClassName";
        /// <summary>
        /// The field name and its value differ here and on the next line: JobEntityName holds
        /// "EntityName" and JobRequeueDelay holds "RequeueDelay".
        /// </summary>
        public static readonly string JobEntityName = "EntityName";
        public static readonly string JobRequeueDelay = "RequeueDelay";
        public static readonly string JobSerialization = "JobSerialization";
        public static readonly string ResourceType = "ResourceType";
        public static readonly string RetryNumber = "RetryNumber";
        public static readonly string DestinationMailboxUsername = "DestinationMailboxUsername";
    }
}
