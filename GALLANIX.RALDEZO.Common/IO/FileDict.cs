using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using ProtoBuf;

namespace GALLANIX.RALDEZO.Common.IO
{
	/// <summary>
	/// Provides a file system-based dictionary container of objects.
	/// Each object is a serialized version of the object passed into the container
	/// </summary>
	public class FileDict<TValue> : IDictionary<string, TValue> where TValue : class
	{

		#region Properties
		public string DirectoryPath { get; set; }  
		#endregion

		/// <summary>
		/// Constructor accepts a directory path in which this dictionary stores its serialized objects.
		/// </summary>
		public FileDict(string directoryPath)
		{
			if (!Directory.Exists(directoryPath))
				throw new Exception("Directory doesn't exist");

			DirectoryPath = directoryPath; // Initialize the directory path
		}

		#region Helper Methods

		/// <summary>
		/// Load the object at the specified key
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		private TValue Get(string key)
		{
			using (var file = File.OpenRead(Path.Combine(DirectoryPath, key)))
			{
				var bf = new BinaryFormatter();
				return (TValue)bf.Deserialize(file);
			}
		}

		/// <summary>
		/// Write the object to the specified key
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		private void Set(string key, TValue value)
		{
			using (var file = File.OpenWrite(Path.Combine(DirectoryPath, key)))
			{
				var bf = new BinaryFormatter();
				bf.Serialize(file, value);
			}
		} 
		#endregion

		#region IDictionary Implementation

		/// <summary>
		/// Add an object/value pair to this dict
		/// </summary>
		public void Add(string key, TValue value)
		{
			if (!File.Exists(Path.Combine(DirectoryPath, key)))
				this.Set(key, value);
			else
				throw new ArgumentException("A file with the same name already exists in this directory");
		}

		/// <summary>
		/// Checks if the specified key exists in this container
		/// </summary>
		public bool ContainsKey(string key)
		{
			return File.Exists(Path.Combine(DirectoryPath, key));
		}

		/// <summary>
		/// Return an array of all the keys in the dict
		/// </summary>
		public ICollection<string> Keys
		{
			get { return Directory.EnumerateFiles(DirectoryPath).Select(Path.GetFileName).ToArray(); }
		}

		/// <summary>
		/// Remove the value at the specified key
		/// </summary>
		public bool Remove(string key)
		{
			try
			{
				File.Delete(Path.Combine(DirectoryPath, key));
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Attempt to retrive the value at the selected key
		/// </summary>
		public bool TryGetValue(string key, out TValue value)
		{
			try
			{
				value = Get(key);
				return true;
			}
			catch
			{
				value = default(TValue);
				return false;
			}
		}

		/// <summary>
		/// Values are not supported by this container
		/// </summary>
		public ICollection<TValue> Values
		{
			get { throw new NotImplementedException(); }
		}

		/// <summary>
		/// Indexer for the FileDict
		/// </summary>
		public TValue this[string key]
		{
			get
			{
				try { return Get(key); }
				catch { throw new KeyNotFoundException("The file name does not exist in this container"); }
			}
			set { this.Set(key, value); }
		}
		#endregion

		#region ICollection Implementation
		public void Add(KeyValuePair<string, TValue> item)
		{
			throw new NotImplementedException();
		}

		public void Clear()
		{
			throw new NotImplementedException();
		}

		public bool Contains(KeyValuePair<string, TValue> item)
		{
			throw new NotImplementedException();
		}

		public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
		{
			throw new NotImplementedException();
		}

		public int Count
		{
			get { return this.Keys.Count; }
		}

		public bool IsReadOnly
		{
			get { throw new NotImplementedException(); }
		}

		public bool Remove(KeyValuePair<string, TValue> item)
		{
			throw new NotImplementedException();
		}
		#endregion

		#region IEnumerable Implementation
		public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
		{
			throw new NotImplementedException();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			throw new NotImplementedException();
		}
		#endregion
	}
}
