/*
 * Measures upload throughput in three steps: it reads a local test file once, uploads its bytes to
 * blob storage a given number of times under one key while timing the loop, and then deletes the
 * uploaded blob. MeasureBandwidth is the entry point. TestBandwidth does the work and reports the
 * byte count and elapsed time, and MeasureBandwidth drops both in favour of the computed rate.
 */
using System;
using System.Collections.Generic;
using BravoTro.MigrationAssistant.Helpers.IO;
using BravoTro.MigrationAssistant.Helpers.IO.BlobStorage;
using System.Configuration;
using System.IO;

namespace BravoTro.MigrationAssistant.Helpers.BandwidthMeasurement
{
    public class BandwidthHelper
    {
        public int MeasureBandwidth(int iNumIterations, string strDeviceId)
        {
            TimeSpan timeTaken = new TimeSpan(0);
            long lBytes = 0;
            int kbps = TestBandwidth(iNumIterations, strDeviceId, out lBytes, out timeTaken);
            return kbps;
        }

        private int TestBandwidth(int iNumIterations, string strDeviceID, out long lBytes, out TimeSpan timeTaken)
        {
            string strIdentifier = strDeviceID;

            var azureData = new BlobDict<byte[]>("uploads", StorageSettings.CommonStorageAccount.BandwidthTestUploads);
            var azureFilter = new DictFilter<byte[]>("BandwidthTest.Cloud.{0}", azureData);

            string strFileTest = ConfigurationManager.AppSettings["BandwidthTestFileName"];
            string strPathTest = Path.Combine(ProcessHelper.ApplicationDirectory, strFileTest);
            byte[] byteFileTest = null;

            lock (_FileLock)
            {
                //Read File Into Memory
                FileStream reader = File.OpenRead(strPathTest);
                byteFileTest = new byte[reader.Length];
                reader.Read(byteFileTest, 0, (int)reader.Length);
                // Total bytes is the file size times the iteration count, since the same buffer is
                // uploaded on each pass.
                lBytes = reader.Length * iNumIterations;
                reader.Close();
            }
            
            // Timing starts after the file read, so only the upload loop is measured.
            DateTime startedAt = DateTime.UtcNow;

            for (int i = 0; i < iNumIterations; i++)
            {
                UploadFile(azureFilter, strIdentifier, byteFileTest);
                
            }

            DateTime stoppedAt = DateTime.UtcNow;
            timeTaken = stoppedAt - startedAt;

            // Cleanup runs after the clock stops, so the delete is not counted in the rate.
            DeleteFile(azureFilter, strIdentifier);

            // The rate is bytes divided by 1024 per second, with no conversion to bits; for
            // example 1,024,000 bytes over 4 seconds gives 1,024,000 / (1024 * 4) = 250.
            int kbps = (int)Math.Floor(lBytes / (1024 * timeTaken.TotalSeconds));
            return kbps;
        }

        private void UploadFile(DictFilter<byte[]> azureFilter, string strIdentifier, byte[] bytes)
        {
            if (bytes != null)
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
                {
                    azureFilter.Remove(strIdentifier);
                }
            }
        }

        private object _FileLock = new object();
        private object _AzureLock = new object();
    }
}
