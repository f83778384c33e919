/*
 * Writes objects as DataContract XML, optionally through a BZip2 stream, and reads them back.
 * Writing leaves the target open and rewinds it when it can seek. Reading must use the same
 * useCompression flag and a type matching the written object.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using ICSharpCode.SharpZipLib.BZip2;

namespace GALLANIX.RALDEZO.Common.Serialization
{
	public class DataContractCompressionSerializer : ICompressionSerializer
	{
		#region ICompressionSerializer Members

		public void Serialize(object obj, Stream target, bool useCompression)
		{
			if (useCompression)
			{
				using (var stream = new BZip2OutputStream(target))
				{
					stream.IsStreamOwner = false;
					// The contract comes from obj's runtime type, so obj must not be null and
					// Deserialize should be given that same type.
					new DataContractSerializer(obj.GetType()).WriteObject(stream, obj);
				}
			}
			else
				new DataContractSerializer(obj.GetType()).WriteObject(target, obj);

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
				// Only the compressed path disposes the caller's stream; the uncompressed read at
				// the end leaves it open.
				using (stream)
				{
					using (var bstream = new BZip2InputStream(stream))
					{
						return new DataContractSerializer(objType).ReadObject(bstream);
					}
				}
			}
			return new DataContractSerializer(objType).ReadObject(stream);
		}

		public T Deserialize<T>(Stream stream, bool useCompression)
		{
			return (T)Deserialize(stream, typeof(T), useCompression);
		}

		#endregion
	}
}
