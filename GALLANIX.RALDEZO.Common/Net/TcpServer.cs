using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Net
{
    /// <summary>
    /// What a TcpServer does with its connections: each accepted connection gets its own clone of
    /// the provider, told when the connection opens, has data to read and is dropped.
    /// </summary>
    public abstract class TcpServiceProvider : ICloneable
    {
        public abstract object Clone();

        public abstract void OnAcceptConnection(ConnectionState state);

        public abstract void OnReceiveData(ConnectionState state);

        public abstract void OnDropConnection(ConnectionState state);
    }

    /// <summary>
    /// One connection of a TcpServer, as its provider sees it.
    /// </summary>
    public class ConnectionState
    {
        internal readonly Socket _conn;
        internal readonly TcpServer _server;
        internal readonly TcpServiceProvider _provider;

        internal ConnectionState(Socket conn, TcpServer server, TcpServiceProvider provider)
        {
            _conn = conn;
            _server = server;
            _provider = provider;
        }

        public EndPoint RemoteEndPoint => _conn.RemoteEndPoint;

        public int AvailableData => _conn.Available;

        public bool Connected => _conn.Connected;

        /// <summary>
        /// Reads what is available, up to count bytes; 0 when nothing is, -1 when the connection failed.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return _conn.Available > 0 ? _conn.Receive(buffer, offset, Math.Min(count, _conn.Available), SocketFlags.None) : 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public bool Write(byte[] buffer, int offset, int count)
        {
            try
            {
                _conn.Send(buffer, offset, count, SocketFlags.None);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return Write(bytes, 0, bytes.Length);
        }

        public void EndConnection()
        {
            _server.DropConnection(this);
        }
    }

    /// <summary>
    /// Listens on an endpoint (failing if the port is in use) and serves each connection through a
    /// clone of its provider.
    /// </summary>
    public class TcpServer : IDisposable
    {
        private readonly TcpServiceProvider _provider;
        private readonly List<ConnectionState> _connections = new List<ConnectionState>();
        private TcpListener _listener;

        public IPEndPoint EndPoint { get; }

        public TcpServer(TcpServiceProvider provider, IPEndPoint endPoint)
        {
            Guard.ArgumentNotNull(provider, nameof(provider));
            Guard.ArgumentNotNull(endPoint, nameof(endPoint));
            _provider = provider;
            EndPoint = endPoint;
        }

        public int CurrentConnections
        {
            get
            {
                lock (_connections)
                {
                    return _connections.Count;
                }
            }
        }

        /// <summary>
        /// The endpoint actually listened on (with the port chosen when EndPoint asks for port 0).
        /// </summary>
        public IPEndPoint LocalEndPoint => (IPEndPoint)_listener?.LocalEndpoint;

        public void Start()
        {
            _listener = new TcpListener(EndPoint) { ExclusiveAddressUse = true };
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            _listener?.Stop();
            foreach (var state in Connections())
            {
                DropConnection(state);
            }
        }

        /// <summary>
        /// Writes the text to every connection.
        /// </summary>
        public void Wall(string text)
        {
            foreach (var state in Connections())
            {
                state.Write(text);
            }
        }

        internal void DropConnection(ConnectionState state)
        {
            lock (_connections)
            {
                if (!_connections.Remove(state))
                {
                    return;
                }
            }

            try
            {
                state._provider.OnDropConnection(state);
            }
            finally
            {
                state._conn.Close();
            }
        }

        private ConnectionState[] Connections()
        {
            lock (_connections)
            {
                return _connections.ToArray();
            }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = await _listener.AcceptSocketAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                var state = new ConnectionState(socket, this, (TcpServiceProvider)_provider.Clone());
                _ = Task.Factory.StartNew(() => Serve(state), TaskCreationOptions.LongRunning);
            }
        }

        private void Serve(ConnectionState state)
        {
            try
            {
                state._provider.OnAcceptConnection(state);
                lock (_connections)
                {
                    _connections.Add(state);
                }

                while (Connections().Contains(state))
                {
                    if (!state._conn.Poll(100000, SelectMode.SelectRead))
                    {
                        continue;
                    }

                    // Readable with nothing to read: the other side closed the connection.
                    if (state._conn.Available == 0)
                    {
                        break;
                    }

                    state._provider.OnReceiveData(state);
                }
            }
            catch (Exception)
            {
                // A failed connection is dropped like a closed one.
            }

            DropConnection(state);
            state._conn.Close();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
