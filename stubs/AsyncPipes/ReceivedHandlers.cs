// Stand-in of the AsyncPipes library (not served), written from its callers in this suite: the
// MessageReceived subscribers of a server or client, and the background threads both run on.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace AsyncPipes
{
    internal sealed class ReceivedHandlers
    {
        // Callers subscribe right after the constructor, which already listens or connects, so a
        // message that arrives first waits this long for a subscriber instead of being lost.
        private const int WaitForSubscriberMilliseconds = 5000;

        private readonly object _sync = new object();
        private EventHandler<MessageEventArgs> _handlers;

        public void Add(EventHandler<MessageEventArgs> handler)
        {
            lock (_sync)
            {
                _handlers += handler;
                Monitor.PulseAll(_sync);
            }
        }

        public void Remove(EventHandler<MessageEventArgs> handler)
        {
            lock (_sync)
            {
                _handlers -= handler;
            }
        }

        /// <summary>
        /// Runs on the connection's reader thread, so one connection's messages are handled one
        /// at a time and in order. A handler's exception is traced and does not end the connection.
        /// </summary>
        private void Raise(object sender, byte[] message)
        {
            EventHandler<MessageEventArgs> handlers;
            lock (_sync)
            {
                if (_handlers == null)
                {
                    Monitor.Wait(_sync, WaitForSubscriberMilliseconds);
                }
                handlers = _handlers;
            }

            if (handlers == null)
            {
                Trace.TraceWarning("AsyncPipes: a message arrived with no MessageReceived subscriber; dropped.");
                return;
            }

            try
            {
                handlers(sender, new MessageEventArgs(message));
            }
            catch (Exception ex)
            {
                Trace.TraceError("AsyncPipes: a MessageReceived handler threw: " + ex);
            }
        }

        /// <summary>
        /// Raises MessageReceived for each frame read from the stream until the other end closes it.
        /// </summary>
        public void RaiseEach(object sender, Stream stream)
        {
            byte[] payload;
            while ((payload = PipeFrames.Read(stream)) != null)
            {
                Raise(sender, payload);
            }
        }

        public static void StartThread(ThreadStart body, string name)
        {
            var thread = new Thread(body);
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
        }
    }
}
