using System;
using System.Collections.Concurrent;
using System.Net;
using GALLANIX.RALDEZO.Common.Net;

namespace GALLANIX.RALDEZO.Common.Logging
{
	/// <summary>
	/// Manages buffering and outputting log messages to socket logging members
	/// </summary>
	public sealed class SockTraceWriter : ITraceWriter
	{
		/// <summary>
		/// The service provider that uses the TCP service framework to manage the actual socket server
		/// </summary>
		public SockLoggerServiceProvider Provider { get; private set; }

		/// <summary>
		/// TCP server that manages the remote log interface connections
		/// </summary>
		public TcpServer Server { get; private set; }

		/// <summary>
		/// Indicates the module from which this log was written
		/// </summary>
		public string Image { get; private set; } // Used to indicate the source of a log entry in a log that may have many sources

		/// <summary>
		/// Singleton instance of the class
		/// </summary>
		static volatile SockTraceWriter _instance;
		
		/// <summary>
		/// Private object for locking
		/// </summary>
		static readonly object _sLock = new object();

		/// <summary>
		/// Private constructor for initializing the server and setting its options to fail if the port is in use
		/// </summary>
		/// <param name="loggingEndpoint"></param>
		private SockTraceWriter(IPEndPoint loggingEndpoint, string image)
		{
			// Set the image
			Image = image;

			// Initialize the provider
			this.Provider = new SockLoggerServiceProvider(image);

			// Initialize the server on the specified endpoint 
			this.Server = new TcpServer(Provider, loggingEndpoint);

			// Start the server
			this.Server.Start();
		}

		/// <summary>
		/// Property that provides access to a singleton instance of this class
		/// </summary>
		public static SockTraceWriter GetInstance(IPEndPoint loggingEndpoint, string image)
		{
			// Apply double-checked locking
			if (_instance == null)
			{
				// The first caller's endpoint and image win. Later calls with other arguments get
				// the existing instance. If the constructor throws, for example when the port is
				// in use, _instance stays null and the next call retries.
				lock(_sLock)
				{
					if(_instance == null) _instance = new SockTraceWriter(loggingEndpoint, image);
				}
			}
			
			// Return the singleton
			return _instance;
		}

		/// <summary>
		/// Write a log line to socket
		/// </summary>
		/// <param name="message"></param>
		public void WriteLine(LogMessage message)
		{
			// Overwrites Image on the caller's message object. ToString does not include Image, so
			// the socket line does not show it.
			message.Image = Image;
			// The newline makes each message one line, both live and in the replayed history.
			Provider.Write(Server, message.ToString() + Environment.NewLine);
		}
	}
}
