using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AsyncPipes;
using Newtonsoft.Json.Linq;
using Xunit;
using static BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants;

namespace Tests
{
    /// <summary>
    /// Runs OutlookAssistantSCM.exe under Mono on a device token (by default one for a new stand-in
    /// hub folder, valid an hour) and talks to it as the client does, on its pipe; kills it when
    /// disposed.
    /// </summary>
    public sealed class ScmProcess : IDisposable
    {
        public readonly string Hub = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hub-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly NamedPipeStreamClient Client = new NamedPipeStreamClient(Pipe.Names.OutlookAssistantSCMPipe);
        private readonly BlockingCollection<ActionMessage> received = new BlockingCollection<ActionMessage>();
        private readonly Process process;

        public ScmProcess(string token = null)
        {
            Client.MessageReceived += Programs.Into(received);
            process = Process.Start(Programs.StartInfo("OutlookAssistantSCM.exe", $"\"{token ?? Token(3600)}\""));
        }

        public string Device => Path.Combine(Hub, "pc");

        public string Token(int validSeconds)
        {
            return $"HostName={Hub};DeviceId=pc;SharedAccessSignature=SharedAccessSignature sr=pc&sig=x&se={DateTimeOffset.UtcNow.AddSeconds(validSeconds).ToUnixTimeSeconds()}";
        }

        /// <summary>
        /// The first heartbeat reaches the hub once the link is up.
        /// </summary>
        public void WaitForHeartbeat()
        {
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(Device, "reported.json")), 30000));
        }

        /// <summary>
        /// Puts a file into the device's folder on the hub, written beside it first.
        /// </summary>
        public void Drop(string folder, string name, string content)
        {
            var path = Path.Combine(Device, folder, name);
            File.WriteAllText(path + ".tmp", content);
            File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// The state the SCM stored beside the per-user files, once it holds this token.
        /// </summary>
        public JObject StateWith(string token)
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravoTro", "OutlookAssistant", LocalFiles.IoTClientStateFile.FileName);
            JObject state = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    state = JObject.Parse(File.ReadAllText(file));
                }
                catch (Exception)
                {
                    return false;
                }
                return (string)state["DeviceToken"] == token;
            }, 30000));
            return state;
        }

        public void InvokeCommand(string payload)
        {
            Drop("methods", Guid.NewGuid().ToString("N") + ".json", "{\"name\": \"command\", \"payload\": " + payload + "}");
        }

        /// <summary>
        /// The data of the next message from the SCM, which must be of that action.
        /// </summary>
        public string Next(string action)
        {
            Assert.True(received.TryTake(out var message, 30000));
            Assert.Equal(action, message.Action);
            return message.Data;
        }

        public void Dispose()
        {
            Programs.Stop(process);
            Client.Dispose();
            Directory.Delete(Hub, true);
        }
    }

    [Collection("SCM pipe")]
    public class ScmProgramTests
    {
        [Fact]
        public void CloudMessagesAndDirectCommandsReachTheClientAsPollNow()
        {
            using (var scm = new ScmProcess())
            {
                scm.WaitForHeartbeat();
                // One message is received a pass; the receive loop goes on to the second.
                scm.Drop("inbox", "1", "first");
                scm.Drop("inbox", "2", "second");
                Assert.Equal("first", scm.Next("PollNow"));
                Assert.Equal("second", scm.Next("PollNow"));

                scm.InvokeCommand("{\"poll\": 7}");
                Assert.Equal("{\"poll\":7}", scm.Next("PollNow"));
            }
        }

        [Fact]
        public void AMessageForTheIoTHubIsSentAsAnAuditingDeviceMessage()
        {
            using (var scm = new ScmProcess())
            {
                scm.WaitForHeartbeat();
                scm.Client.SendMessage(Pipe.Targets.Client, Pipe.Targets.OutlookAssistantSCM, "SendMessageToIoT", "{\"Message\": \"signed in\"}");

                JObject sent = null;
                Assert.True(SpinWait.SpinUntil(() => (sent = Directory.GetFiles(Path.Combine(scm.Device, "events"), "*.json")
                    .Select(file => JObject.Parse(File.ReadAllText(file))).FirstOrDefault(e => ((string)e["body"]).Contains("signed in"))) != null, 30000));
                Assert.Equal("auditing", (string)sent["properties"]["messageType"]);
                Assert.Equal("{\"Message\": \"signed in\"}", (string)JObject.Parse((string)sent["body"])["Data"]);
            }
        }

        [Fact]
        public void AnUnusableOrExpiredTokenAsksTheClientForANewOneAndTheRegisteredTokenLinksAgain()
        {
            // No device client can be made from a token without a device.
            using (var scm = new ScmProcess("HostName=nowhere"))
            {
                scm.Next("RefreshToken");

                var expiring = scm.Token(8);
                scm.Client.SendMessage(Pipe.Targets.Client, Pipe.Targets.OutlookAssistantSCM, "Register", expiring);
                var registered = (DateTime)scm.StateWith(expiring)["RegisterDateUtc"];
                scm.Next("RefreshToken");

                var token = scm.Token(3600);
                scm.Client.SendMessage(Pipe.Targets.Client, Pipe.Targets.OutlookAssistantSCM, "Register", token);
                scm.InvokeCommand("{}");
                scm.Next("PollNow");
                // A new token keeps the stored registration date.
                Assert.Equal(registered, (DateTime)scm.StateWith(token)["RegisterDateUtc"]);
            }
        }
    }
}
