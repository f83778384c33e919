/*
 * Sends log lines over TCP to one central logging host through a single process-wide instance.
 * GetInstance creates it once, and ConnectToCentralLogging opens the connection and registers
 * Image, expecting a fixed reply. Write connects lazily on first use and again after any failure,
 * so Client is null whenever no working connection exists. A message written while it stays null
 * is dropped.
 */
using System;
using System.Net;
using System.Text;

namespace GALLANIX.RALDEZO.Common.Logging
{
    public sealed class CentralTraceWriter : ITraceWriter
    {
        private static volatile CentralTraceWriter _instance;
        private static readonly object _sLock = new Object();

        public GALLANIX.RALDEZO.Common.Net.TcpClient Client { get; private set; }

        public IPEndPoint CentralLoggingHost { get; private set; }

        public String Image { get; private set; }

        private CentralTraceWriter(IPEndPoint centralLoggingHost, String image)
        {
            CentralLoggingHost = centralLoggingHost;
            Image = image;
        }

        /// <summary>
        /// Double-checked lock: the first caller's endpoint and image are kept, and the arguments
        /// of later calls are ignored.
        /// </summary>
        public static CentralTraceWriter GetInstance(IPEndPoint centralLoggingHost, String image)
        {
            if (_instance == null)
            {
                lock (_sLock)
                {
                    if (_instance == null)
                    {
                        _instance = new CentralTraceWriter(centralLoggingHost, image);
                    }
                }
            }

            return _instance;
        }

        public Boolean ConnectToCentralLogging()
        {
            try
            {
                Client = new GALLANIX.RALDEZO.Common.Net.TcpClient(CentralLoggingHost);
                Client.Start();
                Client.Send(Image, 10000);
                var expectedReturn = "continue\r\n";
                // Reads exactly as many bytes as the ASCII reply has (10 for "continue\r\n"), so
                // the comparison sees nothing extra.
                var returnedString = Client.Receive(Encoding.ASCII.GetBytes(expectedReturn).Length, 10000);
                if (returnedString != expectedReturn)
                {
                    throw new Exception("Client failed to register with central logger");
                }

                return true;
            }
            catch
            {
                // Stops any half-opened client and clears Client so the next Write retries from
                // scratch.
                var failedClient = Client;
                if (failedClient != null)
                {
                    try { failedClient.Stop(); } catch { }
                }
                Client = null;
                return false;
            }
        }

        public void Write(String message)
        {
            if (Client == null)
            {
                // Uses the singleton lock, so only one thread connects at a time.
                lock (_sLock)
                {
                    if (Client == null)
                    {
                        this.ConnectToCentralLogging();
                    }
                }
            }

            // The local copy keeps this call working if another thread sets Client to null in the
            // meantime.
            var client = Client;
            if (client != null)
            {
                try
                {
                    client.SendAsync(message);
                }
                catch
                {
                    client.Stop();
                    // Cleared so the next Write reconnects.
                    Client = null;
                }
            }
        }

        public void WriteLine(LogMessage message)
        {
            // Stamps each message with this writer's image before it is serialized.
            message.Image = Image;
            this.Write(message.ToString() + Environment.NewLine);
        }
    }
}
