/*
 * Serializes objects into a given or returned Stream and deserializes them by Type or by generic
 * parameter, with a useCompression flag on every call.
 */
using System.IO;

namespace GALLANIX.RALDEZO.Common.Serialization
{
    public enum CompressionType
    {
        bz2,
        gzip
    }

    public interface ICompressionSerializer
    {
        void Serialize(object obj, Stream target, bool useCompression);

        Stream Serialize(object obj, bool useCompression);

        object Deserialize(Stream stream, System.Type objType, bool useCompression);

        T Deserialize<T>(Stream stream, bool useCompression);
    }
}
