/*
 * Holds the account name and key for blob storage and turns them into a connection string, from
 * which a Blobber is created.
 */
namespace BravoTro.MigrationAssistant.Helpers.IO.BlobStorage
{
    public class StorageSettings
    {
        public string ServiceName { get; set; }
        public string ServiceKey { get; set; }
        /// <summary>
        /// Rebuilt on every read; without the app setting, the name and key fill the AccountName
        /// and AccountKey fields of an HTTPS connection string.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // The StorageConnectionString app setting, when given, names the account instead
                // (e.g. a local emulator).
                return System.Configuration.ConfigurationManager.AppSettings["StorageConnectionString"]
                    ?? string.Format("DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1}",
                    ServiceName, ServiceKey);
            }
        }

        public enum CommonStorageAccount
        {
            BandwidthTestUploads,
            LogFileUploads
        }

        public StorageSettings(string serviceName, string serviceKey)
        {
            ServiceName = serviceName;
            ServiceKey = serviceKey;
        }

        /// <summary>
        /// Both listed accounts resolve to the same name and key; any other value leaves
        /// ServiceName and ServiceKey null.
        /// </summary>
        public StorageSettings(CommonStorageAccount acct)
        {
            switch(acct)
            {
                case CommonStorageAccount.BandwidthTestUploads:
                case CommonStorageAccount.LogFileUploads:
                    ServiceName = "<storage-account-name>";
                    ServiceKey = "<storage-account-key>";
                    break;
            }
        }

        /// <summary>
        /// ConnectionString is evaluated at this call, so changes to ServiceName or ServiceKey made
        /// after construction apply to each new Blobber.
        /// </summary>
        public Blobber CreateBlobber()
        {
            return new Blobber(ConnectionString);
        }
    }
}
