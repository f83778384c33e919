using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AsyncPipes;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers.Storage;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Outlook2016Migrator: Outlook2016Migrator.exe started under Mono as the tray app starts it (the action, the
    /// response pipe, then source profile, store and password, destination profile, address, user
    /// and password, scopes and options, the passwords encrypted in the user's scope), on the
    /// Outlook of the engine's tests, answering on a response pipe of the test's. The processes,
    /// which wait five minutes after their answer, are killed at the end.
    /// </summary>
    [Collection("Persisted client data")]
    public class MigratorProgramTests : IDisposable
    {
        private readonly StandInOutlook outlook = new StandInOutlook();
        private readonly List<Process> started = new List<Process>();

        public void Dispose()
        {
            started.ForEach(Programs.Stop);
            outlook.Dispose();
        }

        /// <summary>
        /// The messages the migrator sends on the response pipe, up to its result.
        /// </summary>
        private List<ActionMessage> Run(params string[] arguments)
        {
            var received = new BlockingCollection<ActionMessage>();
            using (var responsePipe = new NamedPipeStreamServer("MigratorProgramTests_" + Guid.NewGuid().ToString("N")))
            {
                responsePipe.MessageReceived += Programs.Into(received);
                var start = Programs.StartInfo("Outlook2016Migrator.exe", $"{arguments[0]} \"{responsePipe.PipeName}\" " + string.Join(" ", arguments.Skip(1).Select(a => $"\"{a}\"")));
                start.EnvironmentVariables["OUTLOOK_STANDIN_ROOT"] = outlook.Root;
                started.Add(Process.Start(start));
                var messages = new List<ActionMessage>();
                do
                {
                    Assert.True(received.TryTake(out ActionMessage message, 120000));
                    messages.Add(message);
                }
                while (messages.Last().Action != "HelperActionResultData");
                return messages;
            }
        }

        private static HelperActionResultData Result(List<ActionMessage> messages)
        {
            return messages.Last().Data.DeserializeFromBase64<HelperActionResultData>();
        }

        private List<ActionMessage> Migrate(string destinationProfile)
        {
            string password = StorageHelper.EncryptWithUserScope("secret");
            return Run("MIGRATE", "Outlook", "Personal Folders", password, destinationProfile, "ann@contoso.com", "ann@contoso.com", password, "MAIL|CALENDAR|CONTACT", " ");
        }

        /// <summary>
        /// The items of the destination mailbox's folder, as the stand-in keeps them.
        /// </summary>
        private string Copied(string folder)
        {
            return string.Concat(Directory.GetFiles(Path.Combine(outlook.Root, "stores/DST/folders/Top of Information Store", folder)).Where(f => !f.EndsWith("folder.json")).Select(File.ReadAllText));
        }

        [Fact]
        public void MigrateCopiesMailCalendarAndContactsIntoTheDestinationMailboxAndAnswersSuccess()
        {
            var messages = Migrate("Office 365");

            var result = Result(messages);
            Assert.True(result.success, result.reason);
            Assert.Contains("from 'Outlook' to 'Office 365'", result.reason);
            Assert.All(new[] { "Mail", "Calendar", "Contacts" }, scope => Assert.Equal("Completed", result.detailedResultsDict.value(scope)));
            Assert.Contains("Quarterly report", Copied("Inbox"));
            Assert.Contains("Dentist", Copied("Calendar"));
            Assert.Contains("Bob Stone", Copied("Contacts"));
            Assert.Contains(messages, m => m.Action == "MigrationUpdate");
            Assert.Contains(messages, m => m.Action == "MigrationCompleted");
        }

        [Fact]
        public void AMissingDestinationProfileFailsTheScopesWithTheReason()
        {
            var messages = Migrate("Gone");

            var result = Result(messages);
            Assert.All(new[] { "Mail", "Calendar", "Contacts" }, scope => Assert.Equal("Failed", result.detailedResultsDict.value(scope)));
            Assert.Contains("profile 'Gone' was not found", result.detailedResultsDict.value("Exception"));
            Assert.Contains(messages, m => m.Action == "IssueReport");
            Assert.Equal("", Copied("Inbox") + Copied("Calendar") + Copied("Contacts"));
        }

        [Fact]
        public void TooFewArgumentsAndAnUnknownActionAreAnsweredAsFailures()
        {
            var result = Result(Run("MIGRATE", "Outlook"));
            Assert.False(result.success);
            Assert.Equal("Too few MIGRATE parameters: 3", result.reason);

            result = Result(Run("LIST"));
            Assert.False(result.success);
            Assert.Equal("unrecognized command LIST", result.reason);
        }
    }
}
