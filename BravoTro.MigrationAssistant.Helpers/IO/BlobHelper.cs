/*
 * Copies a local file into blob storage. The public UploadFile reads the whole file into a byte
 * array, then stores it through a DictFilter that prefixes the destination name onto a BlobDict
 * container. File reads and blob writes are each serialized by their own lock object, held per
 * instance.
 */
#region Using Directives

using System.IO;

using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.IO.BlobStorage;

#endregion //Using Directives

namespace BravoTro.MigrationAssistant.Helpers.IO
{
    public class BlobHelper
    {
        private object _FileLock = new object();
        private object _AzureLock = new object();

        /// <summary>
        /// With the defaults, destFileName "app.log" is stored under the key "Log.app.log" in the
        /// "uploads" container.
        /// </summary>
        public void UploadFile(string sourceFilePath, string destFileName, string preface = "Log.", string baseFolder = "uploads")
        {
            var container = new BlobDict<byte[]>(
                baseFolder,
                StorageSettings.CommonStorageAccount.LogFileUploads
            );

            var filter = new DictFilter<byte[]>(preface + "{0}", container);

            byte[] bytes = null;
            lock (_FileLock)
            {   
                // FileShare.ReadWrite lets the file be read while another handle still has it open
                // for writing.
                var f = File.Open(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                bytes = new byte[f.Length];
                f.Read(bytes, 0, (int)f.Length);
                f.Close();
            }

            UploadFile(filter, destFileName, bytes);
        }

        private void UploadFile(DictFilter<byte[]> azureFilter, string strIdentifier, byte[] bytes)
        {
            if(bytes != null)
            {
                lock (_AzureLock)
                {
                    azureFilter[strIdentifier] = bytes;
                }
            }
        }

        private void DeleteFile(DictFilter<byte[]> azureFilter, string strIdentifier)
        {
            lock (_AzureLock)
            {
                if (azureFilter.ContainsKey(strIdentifier))
                    azureFilter.Remove(strIdentifier);
            }
        }
    }
}
