// Stand-in of the AsyncPipes library (not served), written from its callers in this suite: the
// message format and the framing on the pipe.
//
// Wire format. Each message on a pipe is one frame: a 4-byte little-endian length N, then N bytes
// of payload. The payload (also what MessageEventArgs.Message holds) is written with BinaryWriter
// in UTF-8: a format byte (1), MessageId as its 16 bytes, then Originator, Recipient, Action,
// Data and Result, each as a bool "present" followed, when true, by a length-prefixed string, and
// last MessageDateTime as 8 bytes of UTC ticks.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace AsyncPipes
{
    public static class MessageSerializers
    {
        private const byte FormatVersion = 1;

        public static IMessage DeserializeMessage(byte[] message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            try
            {
                using (var reader = new BinaryReader(new MemoryStream(message), Encoding.UTF8))
                {
                    if (reader.ReadByte() != FormatVersion)
                    {
                        throw new InvalidDataException("Unknown AsyncPipes message format.");
                    }

                    var result = new ActionMessage();
                    result.MessageId = new Guid(reader.ReadBytes(16));
                    result.Originator = ReadString(reader);
                    result.Recipient = ReadString(reader);
                    result.Action = ReadString(reader);
                    result.Data = ReadString(reader);
                    result.Result = ReadString(reader);
                    result.MessageDateTime = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                    return result;
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is ArgumentException)
            {
                throw new InvalidDataException("Truncated or malformed AsyncPipes message.", ex);
            }
        }

        /// <summary>
        /// The inverse of DeserializeMessage: the payload that SendMessage puts on the pipe.
        /// </summary>
        internal static byte[] SerializeMessage(IMessage message)
        {
            var actionMessage = message as ActionMessage;
            if (actionMessage == null)
            {
                throw new ArgumentException("Only an ActionMessage can be serialized.", nameof(message));
            }

            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    writer.Write(FormatVersion);
                    writer.Write(actionMessage.MessageId.ToByteArray());
                    WriteString(writer, actionMessage.Originator);
                    WriteString(writer, actionMessage.Recipient);
                    WriteString(writer, actionMessage.Action);
                    WriteString(writer, actionMessage.Data);
                    WriteString(writer, actionMessage.Result == null
                        ? null
                        : Convert.ToString(actionMessage.Result, CultureInfo.InvariantCulture));
                    writer.Write(actionMessage.MessageDateTime.ToUniversalTime().Ticks);
                }
                return stream.ToArray();
            }
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
            {
                writer.Write(value);
            }
        }

        private static string ReadString(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }

    /// <summary>
    /// The length-prefixed frames that carry the payloads on a pipe.
    /// </summary>
    internal static class PipeFrames
    {
        private const int MaxPayloadLength = 256 * 1024 * 1024;

        public static byte[] Frame(IMessage message)
        {
            byte[] payload = MessageSerializers.SerializeMessage(message);
            var frame = new byte[4 + payload.Length];
            frame[0] = (byte)payload.Length;
            frame[1] = (byte)(payload.Length >> 8);
            frame[2] = (byte)(payload.Length >> 16);
            frame[3] = (byte)(payload.Length >> 24);
            Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);
            return frame;
        }

        /// <summary>
        /// Returns the next payload, or null when the other end closed the pipe between frames.
        /// </summary>
        public static byte[] Read(Stream stream)
        {
            byte[] header = ReadExactly(stream, 4);
            if (header == null)
            {
                return null;
            }

            int length = header[0] | header[1] << 8 | header[2] << 16 | header[3] << 24;
            if (length < 0 || length > MaxPayloadLength)
            {
                throw new InvalidDataException("Bad AsyncPipes frame length " + length + ".");
            }

            byte[] payload = ReadExactly(stream, length);
            if (payload == null)
            {
                throw new EndOfStreamException();
            }
            return payload;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    if (offset == 0)
                    {
                        return null;
                    }
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }
    }
}
