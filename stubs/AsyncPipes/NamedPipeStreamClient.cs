// Stand-in of the AsyncPipes library (not served), written from its callers in this suite: the
// client end of a named pipe.
//
// The client connects in the background and connects again whenever the connection ends, so it
// may be created before its server exists and outlives server restarts. SendMessage only queues:
// a writer thread puts queued messages on the pipe, in order, once connected. What the server
// sends arrives through MessageReceived on the client's reader thread.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace AsyncPipes
{
    public interface INamedPipeStreamClient
    {
        Guid SendMessage(string from, string to, string action, string data, object result = null);
    }

    public class NamedPipeStreamClient : INamedPipeStreamClient, IDisposable
    {
        private const int ConnectAttemptMilliseconds = 100;
        private const int RetryDelayMilliseconds = 250;
        // Past this many unsent messages (no server for a long time) the oldest are dropped.
        private const int MaxQueuedMessages = 1000;
        // Dispose waits up to this long for queued messages to go out (connecting first if need be).
        private const int FlushOnDisposeMilliseconds = 2000;

        private readonly object _sync = new object();
        private readonly ReceivedHandlers _handlers = new ReceivedHandlers();
        private readonly Queue<byte[]> _outgoing = new Queue<byte[]>();
        private NamedPipeClientStream _pipe;
        private bool _disposed;
        private readonly EventHandler _flushOnExit;

        public NamedPipeStreamClient(string pipeName)
        {
            if (string.IsNullOrEmpty(pipeName))
            {
                throw new ArgumentNullException(nameof(pipeName));
            }

            PipeName = pipeName;
            // A message sent just before Environment.Exit (an acknowledgement, say) still goes out.
            _flushOnExit = (sender, args) => Dispose();
            AppDomain.CurrentDomain.ProcessExit += _flushOnExit;
            ReceivedHandlers.StartThread(ConnectAndReadLoop, "AsyncPipes client " + pipeName);
            ReceivedHandlers.StartThread(WriteLoop, "AsyncPipes client writer " + pipeName);
        }

        public string PipeName { get; }

        public event EventHandler<MessageEventArgs> MessageReceived
        {
            add { _handlers.Add(value); }
            remove { _handlers.Remove(value); }
        }

        /// <summary>
        /// Queues the message for the server and returns its id at once; what is queued goes out
        /// before Dispose or the process's exit ends the client.
        /// </summary>
        public Guid SendMessage(string from, string to, string action, string data, object result = null)
        {
            var message = new ActionMessage(from, to, action, data, result);
            byte[] frame = PipeFrames.Frame(message);
            lock (_sync)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                if (_outgoing.Count >= MaxQueuedMessages)
                {
                    _outgoing.Dequeue();
                }
                _outgoing.Enqueue(frame);
                Monitor.PulseAll(_sync);
            }
            return message.MessageId;
        }

        public void Dispose()
        {
            NamedPipeClientStream pipe;
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                DateTime deadline = DateTime.UtcNow.AddMilliseconds(FlushOnDisposeMilliseconds);
                while (_outgoing.Count > 0)
                {
                    TimeSpan remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                    {
                        break;
                    }
                    Monitor.Wait(_sync, remaining);
                }

                _disposed = true;
                _outgoing.Clear();
                pipe = _pipe;
                _pipe = null;
                Monitor.PulseAll(_sync);
            }
            pipe?.Dispose();
            AppDomain.CurrentDomain.ProcessExit -= _flushOnExit;
        }

        private void ConnectAndReadLoop()
        {
            while (true)
            {
                var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
                try
                {
                    pipe.Connect(ConnectAttemptMilliseconds);
                }
                catch (Exception)
                {
                    // No server yet (or it is restarting): try again shortly.
                    pipe.Dispose();
                    lock (_sync)
                    {
                        if (_disposed)
                        {
                            return;
                        }
                        Monitor.Wait(_sync, RetryDelayMilliseconds);
                        if (_disposed)
                        {
                            return;
                        }
                    }
                    continue;
                }

                lock (_sync)
                {
                    if (_disposed)
                    {
                        pipe.Dispose();
                        return;
                    }
                    _pipe = pipe;
                    Monitor.PulseAll(_sync);
                }

                try
                {
                    _handlers.RaiseEach(this, pipe);
                }
                catch (Exception)
                {
                    // The server went away or sent a bad frame: connect again.
                }
                finally
                {
                    Disconnect(pipe);
                }
            }
        }

        private void WriteLoop()
        {
            while (true)
            {
                byte[] frame;
                NamedPipeClientStream pipe;
                lock (_sync)
                {
                    while (!_disposed && (_pipe == null || _outgoing.Count == 0))
                    {
                        Monitor.Wait(_sync);
                    }
                    if (_disposed)
                    {
                        return;
                    }
                    frame = _outgoing.Peek();
                    pipe = _pipe;
                }

                try
                {
                    pipe.Write(frame, 0, frame.Length);
                    pipe.Flush();
                    lock (_sync)
                    {
                        if (_outgoing.Count > 0 && _outgoing.Peek() == frame)
                        {
                            _outgoing.Dequeue();
                        }
                        Monitor.PulseAll(_sync);
                    }
                }
                catch (Exception)
                {
                    // The message stays queued and goes out on the next connection.
                    Disconnect(pipe);
                }
            }
        }

        private void Disconnect(NamedPipeClientStream pipe)
        {
            lock (_sync)
            {
                if (_pipe == pipe)
                {
                    _pipe = null;
                }
            }
            pipe.Dispose();
        }
    }
}
