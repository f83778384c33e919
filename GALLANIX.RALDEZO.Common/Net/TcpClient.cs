using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Net
{
    /// <summary>
    /// A text connection to one TCP endpoint: Start connects, Send and Receive exchange text with a
    /// timeout, Stop closes.
    /// </summary>
    public class TcpClient : IDisposable
    {
        private System.Net.Sockets.TcpClient _client;
        private NetworkStream _stream;

        public IPEndPoint RemoteEndPoint { get; }

        public TcpClient(IPEndPoint remoteEndPoint)
        {
            Guard.ArgumentNotNull(remoteEndPoint, nameof(remoteEndPoint));
            RemoteEndPoint = remoteEndPoint;
        }

        public void Start()
        {
            _client = new System.Net.Sockets.TcpClient(RemoteEndPoint.AddressFamily);
            _client.Connect(RemoteEndPoint);
            _stream = _client.GetStream();
        }

        public void Send(string text, int timeout)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _client.SendTimeout = timeout;
            _stream.Write(bytes, 0, bytes.Length);
        }

        public Task SendAsync(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return _stream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads exactly byteCount bytes as ASCII text, or fewer if the other side closes first.
        /// </summary>
        public string Receive(int byteCount, int timeout)
        {
            _client.ReceiveTimeout = timeout;
            var buffer = new byte[byteCount];
            var read = 0;
            int count;
            while (read < byteCount && (count = _stream.Read(buffer, read, byteCount - read)) > 0)
            {
                read += count;
            }

            return Encoding.ASCII.GetString(buffer, 0, read);
        }

        public void Stop()
        {
            _stream?.Dispose();
            _client?.Close();
            _stream = null;
            _client = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
