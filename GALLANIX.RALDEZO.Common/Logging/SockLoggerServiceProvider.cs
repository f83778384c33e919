using System;
using System.Collections.Concurrent;
using GALLANIX.RALDEZO.Common.Net;

namespace GALLANIX.RALDEZO.Common.Logging
{
	/// <summary>
	/// Provides an interface to a remote socket logger.  Enqueues messages that get broadcasted to a remote logging interface
	/// </summary>
	public class SockLoggerServiceProvider : TcpServiceProvider
	{
		/// <summary>
		/// Removal happens once the count reaches this value, so the history settles at 199
		/// messages. The queue is static, shared by all instances and clones.
		/// </summary>
		private static readonly int BUFFER_SIZE = 200; // The number of items that will initially be sent over the socket when a connection is made

		/// <summary>
		/// Message queue
		/// </summary>
		static readonly ConcurrentQueue<String> _MessageBuffer = new ConcurrentQueue<String>();

		/// <summary>
		/// Identifies the source provider of the log entry
		/// </summary>
		public string Identifier { get; set; }

		/// <summary>
		/// Constructor for provider, provide an identifier for where the log originates from
		/// </summary>
		/// <param name="identifier"></param>
		public SockLoggerServiceProvider(string identifier)
		{
			this.Identifier = identifier;
		}

		/// <summary>
		/// Return a new SockLoggerServiceProvider instance
		/// </summary>
		/// <returns></returns>
		public override object Clone()
		{
			// The clone shares the static history, so every connection replays the same messages.
			return new SockLoggerServiceProvider(this.Identifier);
		}

		/// <summary>
		/// When accepting a connection send the up-to 200 previously logged messages.
		/// </summary>
		/// <param name="state"></param>
		public override void OnAcceptConnection(ConnectionState state)
		{
			// Welcome lines go before the history. ToArray takes a snapshot, so messages written
			// during replay are not included.
			state.Write(string.Format("----- Welcome to {0} -----{1}", Identifier, Environment.NewLine));
			state.Write(string.Format("----- There are {0} active connections to the logging server -----{1}", state._server.CurrentConnections + 1, Environment.NewLine));

			// Dump the message buffer to the state
			foreach (String msg in _MessageBuffer.ToArray()) state.Write(msg);
		}

		/// <summary>
		/// This provider simply reads data from the connection an discards it
		/// </summary>
		/// <param name="state"></param>
		public override void OnReceiveData(ConnectionState state)
		{
			// Incoming data is read in 1024-byte chunks and discarded.
			byte[] data = new byte[1024];

			// Typically, no heavy operations should be done from this method.
			while (state.AvailableData > 0) 
			{
				// A read returning zero or less ends the connection.
				if(state.Read(data, 0, 1024) <= 0) // Make sure to read the entire buffer.  Quit out simply if receipt fails.
					state.EndConnection();
			}

			data = null;
		}

		/// <summary>
		/// When the connection is dropped, do nothing.
		/// </summary>
		/// <param name="state"></param>
		public override void OnDropConnection(ConnectionState state)
		{
		}

		/// <summary>
		/// Enqueue a message, broadcast it to listeners
		/// </summary>
		/// <param name="server"></param>
		/// <param name="message"></param>
		public void Write(TcpServer server, String message)
		{
			// Write messages from the client
			server.Wall(message);

			// This section of code must execute within a mutually exclusive block for correct operation
			lock(this)
			{
				// Add the new message
				_MessageBuffer.Enqueue(message);

				// Remove the excess
				if (_MessageBuffer.Count >= BUFFER_SIZE)
				{
					String junk;
					_MessageBuffer.TryDequeue(out junk);
					junk = null;
				}
			}
		}
	}
}
