/*
 * Writes objects with BinaryFormatter, optionally through a BZip2 stream, and reads them back the
 * same way. Writing leaves the target open and rewinds it when it can seek, so the MemoryStream
 * from the two-argument Serialize is ready to read from offset 0. A reader must pass the same
 * useCompression flag the writer used.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using ICSharpCode.SharpZipLib.BZip2;

namespace GALLANIX.RALDEZO.Common.Serialization
{
	public class BinaryCompressionSerializer : ICompressionSerializer
	{
		#region ICompressionSerializer Members

		public void Serialize(object obj, Stream target, bool useCompression)
		{
			if (useCompression)
			{
				using (var stream = new BZip2OutputStream(target))
				{
					// With IsStreamOwner false, disposing the compressor at the end of the using
					// completes it but leaves target open for the rewind below and for the caller.
					stream.IsStreamOwner = false;
					new BinaryFormatter().Serialize(stream, obj);
				}
			}
			else
				new BinaryFormatter().Serialize(target, obj);

			if (target.CanSeek)
				target.Seek(0, SeekOrigin.Begin);
		}

		public Stream Serialize(object obj, bool useCompression)
		{
			var stream = new MemoryStream();
			Serialize(obj, stream, useCompression);
			return stream;
		}

		public object Deserialize(Stream stream, Type objType, bool useCompression)
		{
			if (useCompression)
			{
				using (var bstream = new BZip2InputStream(stream))
				{
					return new BinaryFormatter().Deserialize(bstream);
				}
			}

			return new BinaryFormatter().Deserialize(stream);
		}

		public T Deserialize<T>(Stream stream, bool useCompression)
		{
			return (T)Deserialize(stream, typeof(T), useCompression);
		}

		#endregion
	}
}
