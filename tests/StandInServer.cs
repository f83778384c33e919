using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using BravoTro.MigrationAssistant.Common.Constants;

namespace Tests
{
    /// <summary>
    /// Starts the web-service stand-in (stubs/MigrationWebService) with a copy of its example data
    /// file on the port of the tests' WebServiceRoot setting (App.config), which the client
    /// framework's endpoints are built from, and stops it after the tests.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private readonly Process process;
        public readonly string dataFile = Path.GetTempFileName();

        public StandInServer()
        {
            var port = new Uri(AppSettings.WebServiceRoot).Port;
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "example-data.json"), dataFile, true);
            var root = "http://127.0.0.1:" + port + "/";
            var start = Programs.StartInfo("MigrationWebService.exe", port + " \"" + dataFile + "\"");
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new WebClient().DownloadString(root + "skoaisalive.aspx");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Replaces the data file as the stand-in does, written beside it and moved over it.
        /// </summary>
        public void WriteDataFile(string content)
        {
            File.WriteAllText(dataFile + ".tmp", content);
            File.Replace(dataFile + ".tmp", dataFile, null);
        }

        public void Dispose()
        {
            Programs.Stop(process);
            File.Delete(dataFile);
        }
    }
}
