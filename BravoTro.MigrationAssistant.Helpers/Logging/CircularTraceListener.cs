using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BravoTro.MigrationAssistant.Helpers.Logging
{
    /// <summary>
    /// Trace listener writing to one file that never grows past its cap: once a write would pass
    /// maxKB, writing starts again at the top of the file, over the oldest lines.
    /// </summary>
    public class CircularTraceListener : TraceListener
    {
        private readonly object _lock = new object();
        private readonly long _maxBytes;
        private readonly FileStream _stream;

        public string FilePath { get; private set; }

        /// <summary>
        /// Opens or creates the file and carries on after its last line, or at the top when it is
        /// already full. The file stays shared for reading and writing, so it can be uploaded
        /// while in use.
        /// </summary>
        public CircularTraceListener(string filePath, string name, int maxKB) : base(name)
        {
            FilePath = filePath;
            _maxBytes = Math.Max(1, maxKB) * 1024L;
            _stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            _stream.Seek(_stream.Length < _maxBytes ? _stream.Length : 0, SeekOrigin.Begin);
        }

        public override void Write(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message ?? string.Empty);
            lock (_lock)
            {
                if (_stream.Position + bytes.Length > _maxBytes)
                {
                    _stream.Seek(0, SeekOrigin.Begin);
                }
                _stream.Write(bytes, 0, (int)Math.Min(bytes.Length, _maxBytes));
            }
        }

        public override void WriteLine(string message)
        {
            Write(message + Environment.NewLine);
        }

        public override void Flush()
        {
            lock (_lock)
            {
                _stream.Flush();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_lock)
                {
                    _stream.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
