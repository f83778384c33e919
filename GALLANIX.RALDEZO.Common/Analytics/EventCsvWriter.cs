using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace GALLANIX.RALDEZO.Common.Analytics
{
    /// <summary>
    /// Writes events as CSV rows to a stream, with a header emitted once before the first row.
    /// </summary>
    internal class EventCsvWriter : IDisposable
    {
        // Keep the header in sync with Write function below
        private static readonly string CsvHeader = "Time" + ","
            + "Host" + ","
            + "Service" + ","
            + "RoleName" + ","
            + "RoleInstanceId" + ","
            + "FaultDomain" + ","
            + "UpdateDomain" + ","
            + "Feature" + ","
            + "Group" + ","
            + "Category" + ","
            + "SubCategory" + ","
            + "MethodName" + ","
            + "StringValue" + ","
            + "NumberValue"
            ;

        /// <summary>
        /// UTF-8 without a byte order mark, so concatenated batches carry no stray marker bytes.
        /// </summary>
        private static readonly Encoding TextEncoding = new UTF8Encoding(false);

        private static readonly int BufferSize = 0x200;

        private TextWriter _writer;

        private bool _isHeaderWritten;

        public EventCsvWriter(Stream stream, bool leaveOpen = false)
        {
            _writer = new StreamWriter(stream, TextEncoding, BufferSize, leaveOpen);
        }

        // Keep the write order in sync with CsvHeader above
        public void Write(AnalyticsEvent @event)
        {
            if (!_isHeaderWritten)
            {
                _writer.Write(CsvHeader);
                _isHeaderWritten = true;
            }

            // Rows are separated by a leading newline, so the stream never ends with a trailing
            // newline.
            _writer.Write("\n");

            _writer.Write(@event.Time.ToString("o"));
            _writer.Write(",");
            _writer.Write(GetCsvFieldValue(@event.Host));
            _writer.Write(",");
            _writer.Write(GetCsvFieldValue(@event.Service));
            _writer.Write(",");
            _writer.Write(GetCsvFieldValue(@event.RoleName));
            _writer.Write(",");
            _writer.Write(GetCsvFieldValue(@event.RoleInstanceId));
            _writer.Write(",");
            // Numeric fields are written bare because they cannot contain separators.
            _writer.Write(@event.FaultDomain);
            _writer.Write(",");
            _writer.Write(@event.UpdateDomain);
            _writer.Write(",");
            _writer.Write(GetCsvFieldValue(@event.Feature));
            _writer.Write(",");
            _writer.Write(GetCsvFieldValue(@event.Group));
            _writer.Write(",");
            _writer.Write(GetCsvFieldValue(@event.Category));
            _writer.Write(",");
            _writer.Write(GetCsvFieldValue(@event.SubCategory));
            _writer.Write(",");
            _writer.Write(GetCsvFieldValue(@event.MethodName));
            _writer.Write(",");
            _writer.Write(GetCsvFieldValue(@event.StringValue));
            _writer.Write(",");
            _writer.Write(Convert.ToString(@event.NumberValue, CultureInfo.InvariantCulture));

            // Flushing per row keeps the stream length current, which the sender uses to decide
            // when to publish.
            _writer.Flush();
        }

        /// <summary>
        /// Doubles embedded quotes and wraps the value in quotes when it holds a quote, space,
        /// comma or line break; a, "b" becomes "a, ""b""".
        /// </summary>
        private static string GetCsvFieldValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            var hasQuote = value.IndexOf('"') >= 0;
            if (hasQuote)
            {
                value = value.Replace("\"", "\"\"");
            }

            if (hasQuote || (value.IndexOf(' ') >= 0) || (value.IndexOf(',') >= 0) || (value.IndexOf('\n') >= 0) || (value.IndexOf('\r') >= 0))
            {
                value = "\"" + value + "\"";
            }

            return value;
        }

        /// <summary>
        /// Disposing the writer leaves the stream open when created with leaveOpen, so the buffered
        /// bytes can still be sent.
        /// </summary>
        public void Dispose()
        {
            if (null != _writer)
            {
                _writer.Dispose();
                _writer = null;
            }
        }
    }
}
