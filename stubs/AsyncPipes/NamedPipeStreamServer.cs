// Stand-in of the AsyncPipes library (not served), written from its callers in this suite: the
// server end of a named pipe.
//
// The server listens on its pipe name from the constructor on and accepts any number of clients,
// at the same time and one after another. Each client's messages raise MessageReceived on that
// client's own reader thread. SendMessage sends to every client connected at that moment (the
// callers answer their clients this way, on the connections the clients opened); with no client
// connected the message goes nowhere.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace AsyncPipes
{
    public class NamedPipeStreamServer : IDisposable
    {
        private const int RetryDelayMilliseconds = 250;

        private readonly object _sync = new object();
        private readonly ReceivedHandlers _handlers = new ReceivedHandlers();
        private readonly List<NamedPipeServerStream> _connections = new List<NamedPipeServerStream>();
        private NamedPipeServerStream _listening;
        private bool _disposed;

        /// <summary>
        /// Throws when the pipe cannot be created, e.g. for an invalid name.
        /// </summary>
        public NamedPipeStreamServer(string pipeName)
        {
            if (string.IsNullOrEmpty(pipeName))
            {
                throw new ArgumentNullException(nameof(pipeName));
            }

            PipeName = pipeName;
            _listening = CreateInstance();
            ReceivedHandlers.StartThread(AcceptLoop, "AsyncPipes server " + pipeName);
        }

        public string PipeName { get; }

        public event EventHandler<MessageEventArgs> MessageReceived
        {
            add { _handlers.Add(value); }
            remove { _handlers.Remove(value); }
        }

        /// <summary>
        /// Sends to every connected client and returns the message's id. A client whose connection
        /// fails is dropped; it may connect again.
        /// </summary>
        public Guid SendMessage(string from, string to, string action, string data, object result = null)
        {
            var message = new ActionMessage(from, to, action, data, result);
            byte[] frame = PipeFrames.Frame(message);

            NamedPipeServerStream[] connections;
            lock (_sync)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                connections = _connections.ToArray();
            }

            foreach (NamedPipeServerStream connection in connections)
            {
                try
                {
                    lock (connection)
                    {
                        connection.Write(frame, 0, frame.Length);
                        connection.Flush();
                    }
                }
                catch (Exception)
                {
                    Drop(connection);
                }
            }
            return message.MessageId;
        }

        public void Dispose()
        {
            NamedPipeServerStream listening;
            NamedPipeServerStream[] connections;
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                listening = _listening;
                _listening = null;
                connections = _connections.ToArray();
                _connections.Clear();
            }

            listening?.Dispose();
            foreach (NamedPipeServerStream connection in connections)
            {
                connection.Dispose();
            }
        }

        private NamedPipeServerStream CreateInstance()
        {
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
        }

        private void AcceptLoop()
        {
            while (true)
            {
                NamedPipeServerStream stream;
                lock (_sync)
                {
                    if (_disposed)
                    {
                        return;
                    }
                    stream = _listening;
                }

                try
                {
                    if (stream == null)
                    {
                        stream = CreateInstance();
                        lock (_sync)
                        {
                            if (_disposed)
                            {
                                stream.Dispose();
                                return;
                            }
                            _listening = stream;
                        }
                    }

                    stream.WaitForConnection();

                    lock (_sync)
                    {
                        if (_disposed)
                        {
                            stream.Dispose();
                            return;
                        }
                        _connections.Add(stream);
                        _listening = null;
                    }
                    ReceivedHandlers.StartThread(() => ReadLoop(stream), "AsyncPipes connection " + PipeName);
                }
                catch (Exception)
                {
                    // Disposed while waiting, or the instance broke: start over with a new one.
                    lock (_sync)
                    {
                        if (_disposed)
                        {
                            return;
                        }
                        if (_listening == stream)
                        {
                            _listening = null;
                        }
                    }
                    stream?.Dispose();
                    Thread.Sleep(RetryDelayMilliseconds);
                }
            }
        }

        private void ReadLoop(NamedPipeServerStream connection)
        {
            try
            {
                _handlers.RaiseEach(this, connection);
            }
            catch (Exception)
            {
                // The client went away or sent a bad frame; either way this connection ends.
            }
            finally
            {
                Drop(connection);
            }
        }

        private void Drop(NamedPipeServerStream connection)
        {
            lock (_sync)
            {
                _connections.Remove(connection);
            }
            connection.Dispose();
        }
    }
}
