using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace BravoTro.MigrationAssistant.Helpers.IO.BlobStorage
{
    /// <summary>
    /// The blob operations of one storage account, named by its connection string.
    /// </summary>
    public class Blobber
    {
        private readonly CloudBlobClient _client;

        public Blobber(string connectionString)
        {
            _client = CloudStorageAccount.Parse(connectionString).CreateCloudBlobClient();
        }

        private CloudBlockBlob GetBlob(string container, string blobName)
        {
            return _client.GetContainerReference(container).GetBlockBlobReference(blobName);
        }

        /// <summary>
        /// Returns true when the container was created, false when it already existed.
        /// </summary>
        public bool CreateContainer(string container)
        {
            return _client.GetContainerReference(container).CreateIfNotExists();
        }

        public Stream OpenBlobReadStream(string container, string blobName)
        {
            return GetBlob(container, blobName).OpenRead();
        }

        /// <summary>
        /// The blob is written, replacing any blob of that name, when the stream is closed.
        /// </summary>
        public Stream OpenBlobWriteStream(string container, string blobName)
        {
            return GetBlob(container, blobName).OpenWrite();
        }

        public bool BlobExists(string container, string blobName)
        {
            return GetBlob(container, blobName).Exists();
        }

        /// <summary>
        /// Lists every blob of the container, in all its virtual folders.
        /// </summary>
        public bool ListBlobs(string container, out List<CloudBlob> blobs)
        {
            blobs = _client.GetContainerReference(container).ListBlobs(null, true).OfType<CloudBlob>().ToList();
            return true;
        }

        /// <summary>
        /// Returns false when there was no such blob.
        /// </summary>
        public bool DeleteBlob(string container, string blobName)
        {
            return GetBlob(container, blobName).DeleteIfExists();
        }
    }
}
