/*
 * Stores each value as its own file in one existing directory, with the key used as the file name
 * and the content written and read by DataContractSerializer for TValue. Get and Set do the disk
 * work, and Add, the indexer and TryGetValue wrap them with different rules for existing files and
 * failures. Keys and Count list the directory's files each time they are read. Members that would
 * need all values or pair comparison throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.Helpers.IO.FileStorage
{
    public class FileDict<TValue> : IDictionary<string, TValue> where TValue : class
    {
        public string DirectoryPath { get; set; }

        public FileDict(string directoryPath)
        {
            // The directory is never created here; a missing one makes construction fail.
            if (!Directory.Exists(directoryPath))
                throw new Exception("Directory doesn't exist");

            DirectoryPath = directoryPath;
        }

        private TValue Get(string key)
        {
            using (Stream openFileStream = File.OpenRead(Path.Combine(DirectoryPath, key)))
            {
                DataContractSerializer deserializer = new DataContractSerializer(typeof(TValue));
                return (TValue)deserializer.ReadObject(openFileStream);
            }
        }

        private void Set(string key, TValue value)
        {
            // File.Create truncates an existing file, so Set overwrites; only Add refuses an
            // existing name.
            using (Stream SaveFileStream = File.Create(Path.Combine(DirectoryPath, key)))
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(TValue));
                serializer.WriteObject(SaveFileStream, value);
            }
        }

        public void Add(string key, TValue value)
        {
            if (!File.Exists(Path.Combine(DirectoryPath, key)))
                Set(key, value);
            else
                throw new ArgumentException("A file with the same name already exists in this directory");
        }

        public bool ContainsKey(string key)
        {
            return File.Exists(Path.Combine(DirectoryPath, key));
        }

        public ICollection<string> Keys
        {
            // Only top-level files are listed, by name without the directory part.
            get { return Directory.EnumerateFiles(this.DirectoryPath).Select(Path.GetFileName).ToArray(); }
        }

        public bool Remove(string key)
        {
            // File.Delete raises no error for a missing file, so this returns true in that case
            // too; false comes only from a failed delete.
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

        public bool TryGetValue(string key, out TValue value)
        {
            // Any failure, whether a missing file or unreadable content, becomes a false result
            // with value set to null.
            try
            {
                value = this.Get(key);
                return true;
            }
            catch
            {
                value = default(TValue);
                return false;
            }
        }

        public ICollection<TValue> Values
        {
            get { throw new NotSupportedException(); }
        }

        public TValue this[string key]
        {
            get
            {
                // Any error, including a deserialization failure, is rethrown as
                // KeyNotFoundException with the original as inner exception.
                try
                {
                    return this.Get(key);
                }
                catch (Exception ex)
                {
                    throw new KeyNotFoundException("The file name does not exist in this container", ex);
                }
            }
            set
            {
                this.Set(key, value);
            }
        }

        public void Add(KeyValuePair<string, TValue> item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(KeyValuePair<string, TValue> item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public int Count
        {
            get { return this.Keys.Count; }
        }

        public bool IsReadOnly
        {
            get { throw new NotSupportedException(); }
        }

        public bool Remove(KeyValuePair<string, TValue> item)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }
    }
}
