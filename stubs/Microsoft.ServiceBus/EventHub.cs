// Stand-in of Microsoft.ServiceBus (Event Hubs, a cloud service that is not served here): the
// members GALLANIX.RALDEZO.Common's analytics sender calls. The namespace is a folder on this machine, named by the
// connection string's Endpoint (a file: URI or a path; an sb:// host becomes a folder of that name
// under the temp folder). Each event hub is a sub-folder, and every event sent becomes a file there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus
{
    public enum TransportType
    {
        Amqp
    }

    public class ServiceBusConnectionStringBuilder
    {
        private readonly List<KeyValuePair<string, string>> _parts = new List<KeyValuePair<string, string>>();

        public ServiceBusConnectionStringBuilder(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException(nameof(connectionString));
            }

            foreach (var part in connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    throw new ArgumentException("Malformed connection string part: " + part);
                }

                var key = part.Substring(0, eq).Trim();
                var value = part.Substring(eq + 1).Trim();
                if (key.Equals("TransportType", StringComparison.OrdinalIgnoreCase))
                {
                    TransportType = (TransportType)Enum.Parse(typeof(TransportType), value, true);
                }
                else
                {
                    _parts.Add(new KeyValuePair<string, string>(key, value));
                }
            }

            if (Endpoint == null)
            {
                throw new ArgumentException("The connection string has no Endpoint.");
            }
        }

        public TransportType TransportType { get; set; }

        public string Endpoint => _parts.Where(p => p.Key.Equals("Endpoint", StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();

        /// <summary>
        /// The folder that holds this namespace's event hubs.
        /// </summary>
        internal string NamespaceFolder
        {
            get
            {
                Uri uri;
                if (Uri.TryCreate(Endpoint, UriKind.Absolute, out uri) && !uri.IsFile)
                {
                    return Path.Combine(Path.GetTempPath(), "eventhubs", uri.Host);
                }

                return uri != null ? uri.LocalPath : Path.GetFullPath(Endpoint);
            }
        }

        public override string ToString()
        {
            return string.Join(";", _parts.Select(p => p.Key + "=" + p.Value).Concat(new[] { "TransportType=" + TransportType }));
        }
    }

    public class NamespaceManager
    {
        private readonly string _folder;

        private NamespaceManager(string folder)
        {
            _folder = folder;
        }

        public static NamespaceManager CreateFromConnectionString(string connectionString)
        {
            return new NamespaceManager(new ServiceBusConnectionStringBuilder(connectionString).NamespaceFolder);
        }

        public Task<EventHubDescription> CreateEventHubIfNotExistsAsync(EventHubDescription description)
        {
            Directory.CreateDirectory(Path.Combine(_folder, description.Path));
            return Task.FromResult(description);
        }
    }
}

namespace Microsoft.ServiceBus.Messaging
{
    public class EventHubDescription
    {
        public EventHubDescription(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException(nameof(path));
            }

            Path = path;
        }

        public string Path { get; }

        public int PartitionCount { get; set; }
    }

    public class EventData
    {
        private readonly Stream _stream;

        public EventData(Stream stream)
        {
            _stream = stream;
        }

        public Stream GetBodyStream() => _stream;
    }

    public class EventHubClient
    {
        private readonly string _folder;
        private bool _closed;

        private EventHubClient(string folder)
        {
            _folder = folder;
        }

        public static EventHubClient CreateFromConnectionString(string connectionString, string path)
        {
            var folder = Path.Combine(new ServiceBusConnectionStringBuilder(connectionString).NamespaceFolder, path);
            if (!Directory.Exists(folder))
            {
                throw new InvalidOperationException("The event hub '" + path + "' does not exist.");
            }

            return new EventHubClient(folder);
        }

        /// <summary>
        /// Writes the event's body to a new file of the hub's folder.
        /// </summary>
        public async Task SendAsync(EventData data)
        {
            if (_closed)
            {
                throw new ObjectDisposedException(nameof(EventHubClient));
            }

            var name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N") + ".event";
            using (var file = File.Create(Path.Combine(_folder, name)))
            {
                await data.GetBodyStream().CopyToAsync(file);
            }
        }

        public void Close()
        {
            _closed = true;
        }
    }
}
