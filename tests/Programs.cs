using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using AsyncPipes;

namespace Tests
{
    /// <summary>
    /// The project's programs as the tests run them, under Mono from the tests' folder and killed at
    /// the end, and the messages of a pipe as they arrive.
    /// </summary>
    internal static class Programs
    {
        public static ProcessStartInfo StartInfo(string exe, string arguments)
        {
            return new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {arguments}") { UseShellExecute = false };
        }

        public static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
        }

        /// <summary>
        /// A MessageReceived handler adding each message to received.
        /// </summary>
        public static EventHandler<MessageEventArgs> Into(BlockingCollection<ActionMessage> received)
        {
            return (sender, args) => received.Add((ActionMessage)MessageSerializers.DeserializeMessage(args.Message));
        }
    }
}
