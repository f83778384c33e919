using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace GALLANIX.RALDEZO.Common.IO
{
	/// <summary>
	/// Enables serialization of objects into streams using multiple standard methods
	/// </summary>
	public abstract class SerializationAgent
	{
		/// <summary>
		/// Indicates a serialization method to utilize
		/// </summary>
		public enum SerializationMethod { Binary, Protobuf, DataContract, XML }

		/// <summary>
		/// Indicates the formatting method that should be used in the Agent
		/// </summary>
		public SerializationMethod Method { get; protected set; }

		/// <summary>
		/// Constructor takes an enumerated serialization method to indicate how to serialize the specified object
		/// </summary>
		/// <param name="method"></param>
		public SerializationAgent(SerializationMethod method)
		{
			Method = method; 
		}

		/// <summary>
		/// Serializes a value to a specified output stream based on this Agent's serialization method.
		/// </summary>
		/// <param name="objectStream"></param>
		/// <param name="objectValue"></param>
		public void Serialize(Stream objectStream, object objectValue)
		{
			// Only Binary is implemented. Every other method, including values outside the enum,
			// throws NotImplementedException.
			switch (Method)
			{
				case SerializationMethod.Binary:
					// The formatter writes type information into the stream, so the reader needs
					// the same types loadable.
					BinaryFormatter bf = new BinaryFormatter();
					bf.Serialize(objectStream, objectValue);
					break;
				case SerializationMethod.Protobuf:
					throw new NotImplementedException();
				case SerializationMethod.DataContract:
					throw new NotImplementedException();
				case SerializationMethod.XML:
					throw new NotImplementedException();
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Deserialize a stream using the Agent's method to the specified object type
		/// </summary>
		/// <typeparam name="TObject"></typeparam>
		/// <param name="objectStream"></param>
		/// <returns></returns>
		public TObject Deserialize<TObject>(Stream objectStream)
		{
			switch (Method)
			{
				case SerializationMethod.Binary:
					BinaryFormatter bf = new BinaryFormatter();
					// The cast throws InvalidCastException when the stream holds an object of
					// another type than TObject.
					return (TObject)bf.Deserialize(objectStream);
				case SerializationMethod.Protobuf:
					throw new NotImplementedException();
				case SerializationMethod.DataContract:
					throw new NotImplementedException();
				case SerializationMethod.XML:
					throw new NotImplementedException();
				default:
					throw new NotImplementedException();
			}
		}
	}
}
