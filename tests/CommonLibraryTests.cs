using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using GALLANIX.Common.Configuration;
using GALLANIX.RALDEZO.Common;
using GALLANIX.RALDEZO.Common.Analytics;
using GALLANIX.RALDEZO.Common.IO;
using GALLANIX.RALDEZO.Common.Logging;
using GALLANIX.RALDEZO.Common.Microservices;
using GALLANIX.RALDEZO.Common.Net;
using GALLANIX.RALDEZO.Common.ResourcePool;
using GALLANIX.RALDEZO.Common.Serialization;
using GALLANIX.RALDEZO.Common.Threading;
using GALLANIX.RALDEZO.Common.Windows;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json.Linq;
using Ninject;
using Xunit;

namespace Tests
{
    public class CommonLibraryTests
    {
        private static HttpListener Listen(out string url)
        {
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        private static string Answer(HttpListener listener, string reply)
        {
            var context = listener.GetContextAsync();
            Assert.True(context.Wait(10000), "nothing was posted");
            var body = new StreamReader(context.Result.Request.InputStream).ReadToEnd();
            var bytes = System.Text.Encoding.UTF8.GetBytes(reply);
            context.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Result.Response.Close();
            return body;
        }

        [Fact]
        public void LogEntriesCarryTheirContextToTheJsonListener()
        {
            using (var listener = Listen(out var url))
            {
                var jsonListener = new JsonTraceListener(url + "logs/");
                Trace.Listeners.Add(jsonListener);
                try
                {
                    LogManager.ContextVariables["BravoTroUser"] = "alice";
                    using (Log.Context("Job", "Migrate"))
                    {
                        LogManager.GetInstance<CommonLibraryTests>().Info("Migration {0} started", 7);
                    }

                    var entry = JObject.Parse(Answer(listener, "ok"));
                    while ((string)entry["Message"] != "Migration 7 started")
                    {
                        entry = JObject.Parse(Answer(listener, "ok"));
                    }

                    Assert.Equal("alice", (string)entry["BravoTroUser"]);
                    Assert.Equal("Migrate", (string)entry["Job"]);
                    Assert.Equal("Migration 7 started", (string)entry["Message"]);
                    Assert.Equal("Information", (string)entry["Severity"]);
                    Assert.Equal("CommonLibraryTests", (string)entry["Class"]);
                }
                finally
                {
                    Trace.Listeners.Remove(jsonListener);
                    LogManager.ContextVariables.Remove("BravoTroUser");
                }
            }
        }

        [Fact]
        public void SocketLogViewersGetAWelcomeAndEveryLaterEntry()
        {
            var writer = SockTraceWriter.GetInstance(new IPEndPoint(IPAddress.Loopback, 0), "Tests");
            using (var viewer = new System.Net.Sockets.TcpClient())
            {
                viewer.Connect(writer.Server.LocalEndPoint);
                var reader = new StreamReader(viewer.GetStream());
                Assert.Equal("----- Welcome to Tests -----", reader.ReadLine());
                Assert.Equal("----- There are 1 active connections to the logging server -----", reader.ReadLine());
                Assert.True(SpinWait.SpinUntil(() => writer.Server.CurrentConnections == 1, 5000));

                writer.WriteLine(new LogMessage { Class = "Sync", Message = "Store copied", Severity = TraceEventType.Warning });

                Assert.Contains(";Warning;;Sync;0;Store copied;", reader.ReadLine());
            }
        }

        [Fact]
        public void FileNamesLoseInvalidCharactersAndGuidsKeepTheDashedForm()
        {
            Assert.Equal("Q1-Q2 archive.pst", Util.ReplaceInvalidFilenameChars("Q1/Q2 archive.pst"));
            Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", Util.GuidToString(new Guid("0F8FAD5B-D9CB-469F-A165-70867728950E")));
        }

        [Fact]
        public void ZippedFilesComeBackWhole()
        {
            var archive = new MemoryStream();
            using (var zipper = new Zipper(archive, "archive.zip"))
            {
                zipper.Add("docs/ä report.txt", new byte[] { 1, 2, 3 });
                zipper.Add(new ZipFile { Path = "empty.txt", Content = new byte[0] });
            }

            var files = new Unzipper(new MemoryStream(archive.ToArray())).ToList();

            Assert.Equal(new[] { "docs/ä report.txt", "empty.txt" }, files.Select(f => f.Path));
            Assert.Equal(new byte[] { 1, 2, 3 }, files[0].Content);
        }

        [DataContract, Serializable, ProtoBuf.ProtoContract]
        public class Mailbox
        {
            [DataMember, ProtoBuf.ProtoMember(1)] public string Address { get; set; }
            [DataMember, ProtoBuf.ProtoMember(2)] public int Items { get; set; }
        }

        [Fact]
        public void SerializersRoundTripWithAndWithoutCompression()
        {
            var mailbox = new Mailbox { Address = "alice@contoso.com", Items = 42 };
            var serializers = new ICompressionSerializer[]
            {
                new JsonCompressionSerializer(CompressionType.bz2), new JsonCompressionSerializer(CompressionType.gzip),
                new BinaryCompressionSerializer(), new DataContractCompressionSerializer()
            };
            foreach (var serializer in serializers)
            {
                foreach (var compress in new[] { true, false })
                {
                    var copy = serializer.Deserialize<Mailbox>(serializer.Serialize(mailbox, compress), compress);
                    Assert.Equal("alice@contoso.com 42", copy.Address + " " + copy.Items);
                }
            }

            var protobuf = new MemoryStream();
            new ProtobufSerializer().Serialize(mailbox, protobuf);
            protobuf.Position = 0;
            Assert.Equal(42, new ProtobufSerializer().Deserialize<Mailbox>(protobuf).Items);
        }

        [Fact]
        public void AutodiscoverReadsTheMailboxServerFromTheEndpoint()
        {
            using (var listener = Listen(out var url))
            {
                var answer = Task.Run(() => Answer(listener,
                    "<Autodiscover xmlns=\"http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006\">" +
                    "<Response xmlns=\"http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a\">" +
                    "<User><DisplayName>Alice</DisplayName><AutoDiscoverSMTPAddress>alice@contoso.com</AutoDiscoverSMTPAddress></User>" +
                    "<Account><Protocol><Type>EXCH</Type><Server>1111@contoso.com</Server></Protocol>" +
                    "<Protocol><Type>EXPR</Type><Server>mail.contoso.com</Server><CertPrincipalName>msstd:mail.contoso.com</CertPrincipalName>" +
                    "<EwsUrl>https://mail.contoso.com/EWS/Exchange.asmx</EwsUrl></Protocol></Account></Response></Autodiscover>"));

                var response = Mail.Autodiscover("alice@contoso.com", "secret", new[] { url.TrimEnd('/') });

                Assert.Contains("<EMailAddress>alice@contoso.com</EMailAddress>", answer.Result);
                Assert.True(response.ServerIsConnectionPoint());
                Assert.Equal("mail.contoso.com", response.Proxy);
                Assert.Equal(HttpStatusCode.OK, response.GetHttpStatusCode());
                Assert.Equal("https://mail.contoso.com/EWS/Exchange.asmx", response.EWSUri.AbsoluteUri);
            }
        }

        /// <summary>
        /// The first event file of the test hub (the event hub stand-in's folder) written since the
        /// given time that holds the text.
        /// </summary>
        private static string HubFileContaining(string text, DateTime since)
        {
            var hub = Path.Combine(Path.GetTempPath(), "eventhubs", "tests.local", "telemetry");
            string csv = null;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (csv == null && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
                csv = Directory.Exists(hub) ? Directory.GetFiles(hub).Where(f => File.GetLastWriteTimeUtc(f) >= since).Select(File.ReadAllText).FirstOrDefault(c => c.Contains(text)) : null;
            }

            return csv;
        }

        [Fact]
        public void AnalyticsEventsReachTheEventHubAsCsv()
        {
            var store = Guid.NewGuid().ToString();
            var since = DateTime.UtcNow.AddSeconds(-1);

            new AnalyticsController(AnalyticsEvent.EventFeature.Migration).WriteCount("Stores", store, "Migrate", 3);

            var csv = HubFileContaining(",Migration,Count,Stores," + store + ",Migrate,0,3", since);

            Assert.NotNull(csv);
            Assert.StartsWith("Time,Host,Service,RoleName", csv);
            Assert.Contains(",Tests,NoAzureEnvironment.RoleName,1,", csv);
        }

        [Fact]
        public void AspAnalyticsCountsPageVisitsInTableStorage()
        {
            var table = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudTableClient().GetTableReference("PasswordReceptionPageOld");
            table.CreateIfNotExists();
            var contact = Guid.NewGuid();
            var order = Guid.NewGuid();
            var analytics = new AspAnalytics("tests");

            analytics.TelemetryEnteredPageAsync(contact, order, null, "Firefox", CancellationToken.None).Wait();
            analytics.TelemetryEnteredPageAsync(contact, order, null, "Firefox", CancellationToken.None).Wait();

            var row = (DynamicTableEntity)table.Execute(TableOperation.Retrieve(order.ToString(), contact.ToString())).Result;
            Assert.Equal(2, row.Properties["VisitedPageCount"].Int32Value);
            Assert.Equal("Page Loaded", row.Properties["Status"].StringValue);
            Assert.Equal("tests", row.Properties["Source"].StringValue);
        }

        public class CountingService : Microservice
        {
            public static readonly ConcurrentBag<string> Ran = new ConcurrentBag<string>();

            protected override Task RunImplAsync(CancellationToken token)
            {
                Ran.Add(Name + "/" + GroupName);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public void TheServiceControllerRunsEachConfiguredInstanceAndReportsTheCounters()
        {
            var since = DateTime.UtcNow.AddSeconds(-1);
            var kernel = new StandardKernel(new GALLANIX.RALDEZO.Common.NinjectModule(), new BravoTro.Bcl.PerfCounters.NinjectModule());

            using (var controller = kernel.Get<IServiceController>())
            {
                controller.Run(TimeSpan.FromSeconds(10));

                Assert.Equal(new[] { "Counter#1/counting", "Counter/counting" }, CountingService.Ran.OrderByDescending(n => n.Length));
                Assert.NotNull(HubFileContaining(",PerfCounter,Count,CPU,", since));
            }
        }

        /// <summary>
        /// "spawner" adds "spawned" to its controller and waits until that has run.
        /// </summary>
        public class SpawningService : Microservice
        {
            public static readonly ManualResetEventSlim SpawnedRan = new ManualResetEventSlim();

            protected override Task RunImplAsync(CancellationToken token)
            {
                if (Name == "spawner")
                {
                    ServiceController.Add(new SpawningService { Name = "spawned" });
                    SpawnedRan.Wait(10000);
                }
                else
                {
                    SpawnedRan.Set();
                }
                return Task.CompletedTask;
            }
        }

        [Fact]
        public void AServiceAddedBeforeRunOrWhileRunningIsRun()
        {
            var kernel = new StandardKernel(new GALLANIX.RALDEZO.Common.NinjectModule(), new BravoTro.Bcl.PerfCounters.NinjectModule());
            kernel.Rebind<Func<ServiceControllerConfig>>().ToConstant<Func<ServiceControllerConfig>>(() => null);

            using (var controller = kernel.Get<IServiceController>())
            {
                controller.Add(new SpawningService { Name = "spawner" });
                controller.Run(TimeSpan.FromSeconds(10));

                Assert.True(SpawningService.SpawnedRan.IsSet);
            }
        }

        [Fact]
        public void ATreeWalkOnTheCallingThreadVisitsEveryNode()
        {
            var visited = new ConcurrentBag<int>();
            var walker = new AsyncTreeWalkerUnsafe<int>(new CurrentThreadTaskScheduler(), CancellationToken.None, n =>
            {
                visited.Add(n);
                return n < 3 ? new[] { n + 1 } : null;
            });

            walker.Start(new[] { 0 });

            Assert.Equal(new[] { 0, 1, 2, 3 }, visited.OrderBy(n => n));
        }

        [Fact]
        public void AKernelRunOnAChildFlowLeavesTheParentsKernel()
        {
            var parent = new StandardKernel();
            NinjectContextKernel.Run(parent, () =>
            {
                var inChild = new ManualResetEventSlim();
                var parentChecked = new ManualResetEventSlim();
                var child = Task.Run(() => NinjectContextKernel.Run(new StandardKernel(), () =>
                {
                    inChild.Set();
                    parentChecked.Wait(10000);
                }));

                Assert.True(inChild.Wait(10000));
                Assert.Same(parent, NinjectContextKernel.Current);
                parentChecked.Set();
                child.Wait();
                Assert.Same(parent, NinjectContextKernel.Current);
            });
            Assert.Null(NinjectContextKernel.Current);
        }

        [Fact]
        public void AHostsLineForALongerNameDoesNotHideTheHost()
        {
            // The hosts file is drivers\etc\hosts in the System folder, which Mono leaves empty.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hosts-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(Path.Combine(folder, "drivers", "etc"));
            File.WriteAllText(Path.Combine(folder, "drivers", "etc", "hosts"), "10.0.0.1\tmyhost.example.com\n");
            var current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                Assert.True(WindowsHostsFile.AppendToHostsFile("host.example.com", IPAddress.Parse("10.0.0.2"), "tests", out string reason), reason);
                Assert.True(WindowsHostsFile.GetHostsEntry("host.example.com", out string address));
                Assert.Equal("10.0.0.2", address);
            }
            finally
            {
                Environment.CurrentDirectory = current;
                Directory.Delete(folder, true);
            }
        }

        private class Connection
        {
            public static int Created;
        }

        private class ConnectionPool : ElasticResourcePool<Connection>
        {
            public ConnectionPool() : base(2)
            {
            }

            protected override Connection CreateResource()
            {
                Interlocked.Increment(ref Connection.Created);
                return new Connection();
            }
        }

        [Fact]
        public void APoolAtItsLimitWaitsForAReturnedResource()
        {
            using (var pool = new ConnectionPool())
            {
                var first = pool.GetItem();
                var second = pool.GetItem();
                var third = Task.Run(() => pool.GetItem());
                Assert.False(third.Wait(200));

                first.Dispose();

                Assert.True(third.Wait(5000));
                Assert.Same(first.Resource, third.Result.Resource);
                Assert.Equal(2, Connection.Created);
                second.Dispose();
                third.Result.Dispose();
            }
        }
    }
}
