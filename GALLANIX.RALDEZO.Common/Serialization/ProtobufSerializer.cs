/*
 * Thin wrapper over protobuf-net's static Serializer. It neither compresses nor rewinds the target
 * stream.
 */
using System.IO;
using ProtoBuf;

namespace GALLANIX.RALDEZO.Common.Serialization
{
	public class ProtobufSerializer
	{
		public void Serialize(object obj, Stream target)
		{
			Serializer.Serialize(target, obj);
		}

		public T Deserialize<T>(Stream source)
		{
			return Serializer.Deserialize<T>(source);
		}
	}
}
