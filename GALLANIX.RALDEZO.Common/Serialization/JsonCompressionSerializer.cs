/*
 * Writes objects as JSON with Newtonsoft.Json, optionally through BZip2 or GZip as chosen by the
 * Compression property, and reads them back. Writing leaves the target open and rewinds it when it
 * can seek, so the stream from the two-argument Serialize and the bytes from SerializeToBytes
 * start at offset 0. Every read path disposes the stream it is given. Reading needs the same
 * useCompression flag, and an instance with the same Compression, as the writing side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GALLANIX.RALDEZO.Common.Serialization
{
	public class JsonCompressionSerializer : ICompressionSerializer
	{
		public CompressionType Compression { get; set; }

		/// <summary>
		/// Compression matters only when useCompression is true.
		/// </summary>
		public JsonCompressionSerializer(CompressionType compression = CompressionType.bz2)
		{
			Compression = compression;
		}

		private static JsonSerializer CreateJsonSerializer()
		{
			// Each call gets a fresh serializer with default settings, so no serializer state
			// carries over between calls.
			return new JsonSerializer();
        }

		#region ICompressionSerializer Members

		public void Serialize(object obj, Stream target, bool useCompression)
		{
			var jsonSerializer = CreateJsonSerializer();

			if (useCompression)
			{
				switch (Compression)
				{
					case CompressionType.bz2:
						using (var stream = new BZip2OutputStream(target))
						using (var writer = new StreamWriter(stream))
						using (JsonWriter jsonWriter = new JsonTextWriter(writer))
						{
							// The usings dispose in reverse order: the JSON writer, then the
							// StreamWriter, then the compressor. Because IsStreamOwner is false,
							// that last step completes the compressed data but does not close
							// target.
							stream.IsStreamOwner = false;
							jsonSerializer.Serialize(jsonWriter, obj);
						}
						break;
					case CompressionType.gzip:
						using (var stream = new GZipOutputStream(target))
						using (var writer = new StreamWriter(stream))
						using (JsonWriter jsonWriter = new JsonTextWriter(writer))
						{
							stream.IsStreamOwner = false;
							jsonSerializer.Serialize(jsonWriter, obj);
						}
						break;
					default:
						// This is thrown before anything is written, so target is neither written
						// to nor rewound.
						throw new ApplicationException("Unrecognized compression type");
				}
			}
			else
			{
				// The writers are flushed but never disposed, so target stays open. This path
				// indents with one tab per level, while the compressed paths write unindented
				// JSON.
				JsonTextWriter jsonWriter = new JsonTextWriter(new StreamWriter(target));
				jsonWriter.Indentation = 1;
				jsonWriter.IndentChar = '\t';
				jsonWriter.Formatting = Formatting.Indented;
				jsonSerializer.Serialize(jsonWriter, obj);
				jsonWriter.Flush();
            }

			if (target.CanSeek)
				target.Seek(0, SeekOrigin.Begin);
		}

		public Stream Serialize(object obj, bool useCompression)
		{
			var stream = new MemoryStream();
			Serialize(obj, stream, useCompression);
			return stream;
		}

		public byte[] SerializeToBytes(object obj, bool useCompression)
		{
			// The cast holds because the two-argument Serialize always creates a MemoryStream.
			// ToArray copies the whole buffer no matter where the stream position is.
			using (var ms = (MemoryStream)Serialize(obj, useCompression))
			{
				return ms.ToArray();
			}
		}

		public object Deserialize(Stream stream, Type objType, bool useCompression)
		{
			JsonSerializer serializer = CreateJsonSerializer();

			if (useCompression)
			{
				switch (Compression)
				{
					case CompressionType.bz2:
						// Disposing stream here closes the caller's stream along with the
						// decompressor and readers.
						using (stream)
						using (var bstream = new BZip2InputStream(stream))
						using (StreamReader reader = new StreamReader(bstream))
						using (JsonReader jsonReader = new JsonTextReader(reader))
						{
							return serializer.Deserialize(jsonReader, objType);
						}
					case CompressionType.gzip:
						using (stream)
						using (var gstream = new GZipInputStream(stream))
						using (StreamReader reader = new StreamReader(gstream))
						using (JsonReader jsonReader = new JsonTextReader(reader))
						{
							return serializer.Deserialize(jsonReader, objType);
						}
					default:
						throw new ApplicationException("Unrecognized compression type");
				}
			}
			using (stream)
			using (StreamReader jsonStream = new StreamReader(stream))
			using (JsonReader jsonReader = new JsonTextReader(jsonStream))
			{
				return serializer.Deserialize(jsonReader, objType);
			}
		}

		/// <summary>
		/// A JSON null returns null, and casting that to a value type T throws
		/// NullReferenceException.
		/// </summary>
		public T Deserialize<T>(Stream stream, bool useCompression)
		{
			return (T)Deserialize(stream, typeof(T), useCompression);
		}

		#endregion


        /// <summary>
        /// Only includes properties that we can write to
        /// </summary>
        private class WriteablePropertiesOnlyResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                return base.CreateProperties(type, memberSerialization).Where(p => p.Writable).ToList();
            }
        }
    }
}
