using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.WebServiceObjects;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the web-service stand-in (stubs/MigrationWebService) on a free port with a copy of
    /// its example data file and stops it after the tests.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private readonly Process process;
        public readonly string dataFile = Path.GetTempFileName();
        public readonly string Root;

        public StandInServer() : this(FreePort())
        {
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        protected StandInServer(int port)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "example-data.json"), dataFile, true);
            Root = "http://127.0.0.1:" + port + "/";
            var start = Programs.StartInfo("MigrationWebService.exe", port + " \"" + dataFile + "\"");
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new WebClient().DownloadString(Root + "skoaisalive.aspx");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            Programs.Stop(process);
            File.Delete(dataFile);
        }
    }

    public class WebServiceStandInTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer server;

        public WebServiceStandInTests(StandInServer server)
        {
            this.server = server;
        }

        private CVWebServiceReturn Register(string password)
        {
            var request = new UserRegistrationRequest("alice@example.com", password, "machine-1", "alice", "00:11:22:33:44:55", "PC1", "1.0.0");
            return (CVWebServiceReturn)WCFRESTHelper.ReturnPostMethodObject(request, server.Root + "CVMigration.svc/RegisterUser", typeof(CVWebServiceReturn));
        }

        [Fact]
        public void RegisterUserReturnsTokensAndTheUsersSettings()
        {
            var reply = Register("Secret-123");

            Assert.Null(reply.ErrorMessage);
            Assert.NotEqual(Guid.Empty, reply.UserToken);
            Assert.NotEqual(Guid.Empty, reply.PCToken);
            Assert.Equal("alice@example.com", ((UserMigrationSettings)reply.Message).ConfigurationSettings.EmailAddress365);
        }

        [Fact]
        public void AWrongPasswordComesBackAsInvalidCredentials()
        {
            var reply = Register("wrong");

            // 1001 is the code the sign-in screen shows as invalid credentials.
            Assert.Equal(1001, reply.ErrorMessage.ErrorCode);
            Assert.Equal(Guid.Empty, reply.UserToken);
        }
    }
}
