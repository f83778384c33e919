using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AsyncPipes;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Common;
using MigrationWebService;
using Redemption;
using Xunit;
using static BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants;

namespace Tests
{
    /// <summary>
    /// MAPIHelper: MAPI64Helper.exe started under Mono on the stand-in Outlook (its per-user files in the
    /// Outlook's DataHome) and asked over its pipe as the tray app's MigrationEngineProxy asks: the
    /// reply is the HelperActionResultData carrying the request's message id. The helpers started are
    /// killed when disposed.
    /// </summary>
    [Collection("Persisted client data")]
    public class MapiHelperProgramTests : IClassFixture<StandInServer>, IDisposable
    {
        private readonly StandInServer server;
        private readonly StandInOutlook outlook = new StandInOutlook();
        private readonly NamedPipeStreamClient pipe = new NamedPipeStreamClient(Pipe.Names.MAPIHelperPipe);
        private readonly BlockingCollection<ActionMessage> received = new BlockingCollection<ActionMessage>();
        private readonly List<string> progress = new List<string>();
        private readonly List<Process> helpers = new List<Process>();

        public MapiHelperProgramTests(StandInServer server)
        {
            this.server = server;
            outlook.Settings("Outlook");
            pipe.MessageReceived += Programs.Into(received);
            StartHelper();
        }

        private Process StartHelper()
        {
            var start = Programs.StartInfo("MAPI64Helper.exe", "");
            start.EnvironmentVariables["XDG_DATA_HOME"] = outlook.DataHome;
            helpers.Add(Process.Start(start));
            return helpers[helpers.Count - 1];
        }

        public void Dispose()
        {
            helpers.ForEach(Programs.Stop);
            pipe.Dispose();
            outlook.Dispose();
        }

        /// <summary>
        /// Sends the request and returns its reply; the messages before it are kept in progress.
        /// </summary>
        private HelperActionResultData Ask(string action, string data)
        {
            Guid id = pipe.SendMessage(Pipe.Targets.Client, Pipe.Targets.Helper, action, data);
            while (true)
            {
                Assert.True(received.TryTake(out var message, 60000), "no reply to " + action);
                if (message.Action != "HelperActionResultData")
                {
                    progress.Add(message.Action);
                    continue;
                }
                var result = message.Data.DeserializeFromBase64<HelperActionResultData>();
                if (result.requestMessageId == id)
                {
                    Assert.Equal(action, result.action);
                    return result;
                }
            }
        }

        [Fact]
        public void TheProfilesAreListedWithTheDefaultAndAnotherIsMadeDefault()
        {
            var listed = Ask("GetListOfProfiles", "skipBravoTroProfiles;useProfMan");
            Assert.True(listed.success, listed.reason);
            Assert.Equal(new[] { "Outlook", "Office 365" }, listed.stringList);
            Assert.Equal("Outlook", listed.strValue1);

            var made = Ask("MakeProfileDefault", "Office 365");
            Assert.True(made.success, made.reason);
            Assert.False(made.boolValue1);
            Assert.Equal("Office 365", Ask("GetListOfProfiles", "skipBravoTroProfiles;useProfMan").strValue1);
        }

        [Fact]
        public void AStoresSizeAndRuleCountAreCalculated()
        {
            outlook.Lay("stores/SRC/folders/Top of Information Store/Inbox/.hidden/rule.json", "{ 'MessageClass': 'IPM.Rule.Message' }");

            var result = Ask("CalculateStoreSize", "<xml><profile>Outlook</profile><store>Personal Folders</store></xml>");

            Assert.True(result.success, result.reason);
            Assert.Equal(outlook.SourceStoreSize, result.doubleValue1.Value);
            Assert.Equal(1, result.intValue1);
        }

        [Fact]
        public void TheMigrationCopiesTheItemsAndReportsProgressBeforeItsReply()
        {
            var result = Ask("PerformMigrationScopes", string.Empty);

            Assert.True(result.success, result.reason);
            Assert.Equal("Completed", result.detailedResultsDict.value("Mail"));
            Assert.Contains("MigrationUpdate", progress);
            Assert.Contains("MigrationMilestone", progress);
            Assert.Equal("MigrationCompleted", progress[progress.Count - 1]);
            Assert.Equal("Quarterly report", outlook.Mailbox().GetDefaultFolder(rdoDefaultFolders.olFolderInbox).Items.GetFirst().Subject);
        }

        [Fact]
        public void AnUnknownActionIsRefusedAndASecondHelperExitsWithMinusOne()
        {
            var result = Ask("Fly", string.Empty);
            Assert.False(result.success);
            Assert.Contains("Unrecognized action", result.reason);
            // Its log lines go to the LogglyInputUrl of its settings, on the stand-in.
            Assert.True(SpinWait.SpinUntil(() => DataFile.Load(server.dataFile).Posts.Any(p => p.Operation == "Log" && p.Request.ToString().Contains("client - Fly")), 30000));

            var second = StartHelper();
            Assert.True(second.WaitForExit(60000));
            // Exit codes are bytes on Linux: -1 comes back as 255.
            Assert.Equal(-1, (sbyte)second.ExitCode);
        }

        [Fact]
        public void TheServicesHandshakeAndTerminateActivityAreAnsweredOnItsPipe()
        {
            using (var service = new NamedPipeStreamServer(Pipe.Names.CommonClientServicePipe))
            {
                var answers = new BlockingCollection<ActionMessage>();
                service.MessageReceived += Programs.Into(answers);
                ActionMessage answer = null;
                // The helper joins the service's pipe in the background; a handshake before that goes nowhere.
                for (int i = 0; i < 60 && answer == null; i++)
                {
                    service.SendMessage(Pipe.Targets.Service, Pipe.Targets.Client, "Handshake", "");
                    answers.TryTake(out answer, 1000);
                }
                Assert.Equal("Handshake", answer?.Action);
                Assert.Equal("True", answer.Data);

                service.SendMessage(Pipe.Targets.Service, Pipe.Targets.Client, "TerminateActivity", "");
                Assert.True(answers.TryTake(out answer, 30000));
                Assert.Equal("ActivityTerminated", answer.Action);
            }
        }
    }
}
