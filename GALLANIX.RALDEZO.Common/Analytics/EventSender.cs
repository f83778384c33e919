using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GALLANIX.Common.Configuration;
using GALLANIX.RALDEZO.Common.Logging;
using GALLANIX.RALDEZO.Common;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;

namespace GALLANIX.RALDEZO.Common.Analytics
{
    /// <summary>
    /// Buffers events as CSV in memory and sends each buffer as one event hub message, either once
    /// a second or when it passes the size threshold.
    /// </summary>
    internal class EventSender
    {
        private string _connectionString;
        private string _eventHubName;
        private Timer _publishTimer;
        private MemoryStream _accumulatedEventsStream;
        private EventCsvWriter _accumulatedEventsWriter;
        private object _accumulatedEventsLock = new object();
        private static readonly ILogger logger = LogManager.GetInstance<EventSender>();

        /// <summary>
        /// Created once per process; setup failures are logged and the sender still starts with
        /// null settings, so later sends fail and get logged.
        /// </summary>
        internal static readonly EventSender Instance = CreateInstance();

        /// <summary>
        /// A soft limit: the check runs after a row is written, so a message can exceed it by one
        /// row.
        /// </summary>
        private static readonly int MessageSizeSoftThreshold = 256000;

        private EventSender()
        {
        }

        private void Start()
        {
            _accumulatedEventsStream = new MemoryStream();
            _accumulatedEventsWriter = new EventCsvWriter(_accumulatedEventsStream, leaveOpen: true);
            // The first tick is immediate and then every second, flushing whatever has
            // accumulated.
            _publishTimer = new Timer((s) => OnPublishTimer(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        public void SendEvent(AnalyticsEvent @event)
        {
            // All writes and buffer swaps happen under this lock, so rows are never split between
            // two messages.
            lock (_accumulatedEventsLock)
            {
                _accumulatedEventsWriter.Write(@event);
                PublishAccumulatedEventsIfNeeedNoWait();
            }
        }

        public void SendEvents(System.Collections.Generic.IEnumerable<AnalyticsEvent> events)
        {
            lock (_accumulatedEventsLock)
            {
                foreach (var @event in events)
                {
                    _accumulatedEventsWriter.Write(@event);
                    PublishAccumulatedEventsIfNeeedNoWait();
                }
            }
        }

        private void OnPublishTimer()
        {
            try
            {
                lock (_accumulatedEventsLock)
                {
                    PublishAccumulatedEventsNoWait();
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to schedule event publishing: " + e.WalkWithType());
            }
        }

        private void PublishAccumulatedEventsIfNeeedNoWait()
        {
            if (_accumulatedEventsStream.Length >= MessageSizeSoftThreshold)
            {
                PublishAccumulatedEventsNoWait();
            }
        }

        private void PublishAccumulatedEventsNoWait()
        {
            // An empty buffer is never sent, so an idle timer tick costs nothing.
            if (0 == _accumulatedEventsStream.Length)
            {
                return;
            }

            // The writer is disposed before sending to finish pending output; the stream stays
            // open for the message.
            _accumulatedEventsWriter.Dispose();

            _accumulatedEventsStream.Position = 0;
            // The message takes ownership of this stream, so a fresh stream is created below
            // rather than reusing it.
            var message = new EventData(_accumulatedEventsStream);
            Task.Run(
                async () =>
                {
                    EventHubClient client = null;
                    try
                    {
                        // A new client per message; a failed send drops that batch after logging
                        // it, with no retry.
                        client = EventHubClient.CreateFromConnectionString(_connectionString, _eventHubName);
                        await client.SendAsync(message);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to publish events: " + e.WalkWithType());
                    }
                    finally
                    {
                        try
                        {
                            client?.Close();
                        }
                        catch
                        {
                            logger.Error("Exception on client.Close()");
                        } // Ignore, can be closed

                    }
                }
            );

            _accumulatedEventsStream = new MemoryStream();
            _accumulatedEventsWriter = new EventCsvWriter(_accumulatedEventsStream, leaveOpen: true);
        }

        private static EventSender CreateInstance()
        {
            string connectionString = null;
            string eventHubName = null;
            try
            {
                connectionString = CommonSettingsManager.CommonSettings["Telemetry Event Hub Connection String"];
                // Forces AMQP transport for the event hub connection.
                connectionString = new ServiceBusConnectionStringBuilder(connectionString) { TransportType = TransportType.Amqp }.ToString();
                eventHubName = CommonSettingsManager.CommonSettings["Telemetry Event Hub"];
                var nsManager = NamespaceManager.CreateFromConnectionString(connectionString);
                // The partition count applies only when the hub is created; an existing hub is
                // left unchanged.
                var ehDesription = new EventHubDescription(eventHubName) { PartitionCount = 4 };
                nsManager.CreateEventHubIfNotExistsAsync(ehDesription).Wait();
            }
            catch (Exception e)
            {
                logger.Error("Failed to initialize EventSender: " + e.WalkWithType());
            }

            var sender = new EventSender { _connectionString = connectionString, _eventHubName = eventHubName };
            sender.Start();
            return sender;
        }
    }
}
