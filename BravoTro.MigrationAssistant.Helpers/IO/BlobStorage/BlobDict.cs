/*
 * Exposes a blob storage container as a string-keyed dictionary, where each key is a blob name and
 * each value is that blob's BinaryFormatter-serialized contents. Every member goes to storage on
 * each call through the Blobber built from the settings, and nothing is cached locally. Keys lists
 * the container's blobs, and Count and the enumerator build on that listing. Values and the
 * enumerator read each blob back through Get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Collections.Concurrent;
using System.Threading.Tasks;


namespace BravoTro.MigrationAssistant.Helpers.IO.BlobStorage
{
    public class BlobDict<TValue> : IDictionary<string, TValue> where TValue : class
    {

        public string Container { get; protected set; }
        public StorageSettings Settings { get; protected set; }
        public Blobber Blobber { get; protected set; }

        public BlobDict(string container, StorageSettings.CommonStorageAccount account) : this(container, new StorageSettings(account)) { }

        public BlobDict(string container, string serviceName, string serviceKey) : this(container, new StorageSettings(serviceName, serviceKey)) { }

        /// <summary>
        /// Calls CreateContainer when the dictionary is constructed, before any read or write is
        /// made.
        /// </summary>
        public BlobDict(string container, StorageSettings settings)
        {
            Settings = settings;
            Container = container;
            this.Blobber = Settings.CreateBlobber();
            this.Blobber.CreateContainer(Container);
        }

        /// <summary>
        /// Reads the blob stream and deserializes it, then casts the result to TValue; a blob
        /// holding another type fails the cast with InvalidCastException.
        /// </summary>
        private TValue Get(string key)
        {
            using (var stream = this.Blobber.OpenBlobReadStream(Container, key))
            {
                var formatter = new BinaryFormatter();
                return (TValue)formatter.Deserialize(stream);
            }
        }
        private void Set(string key, TValue value)
        {
            using (var stream = this.Blobber.OpenBlobWriteStream(Container, key))
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, value);
            }
        }

        /// <summary>
        /// Unlike the indexer setter, Add refuses to overwrite: it checks for an existing blob
        /// first and throws ArgumentException if one is found.
        /// </summary>
        public virtual void Add(string key, TValue value)
        {
            if (!this.Blobber.BlobExists(Container, key))
            {
                Set(key, value);
            }
            else
            {
                throw new ArgumentException("A blob with the same name already exists in this container");
            }
        }

        public virtual bool ContainsKey(string key)
        {
            return this.Blobber.BlobExists(Container, key);
        }

        public virtual ICollection<string> Keys
        {
            get
            {
                List<CloudBlob> lBlobs;
                this.Blobber.ListBlobs(Container, out lBlobs);
                return lBlobs.Select(b => b.Name).ToArray();
            }
        }

        public virtual bool Remove(string key)
        {
            return this.Blobber.DeleteBlob(Container, key);
        }

        /// <summary>
        /// Any failure while reading or deserializing yields false with value left null, not only a
        /// missing blob.
        /// </summary>
        public virtual bool TryGetValue(string key, out TValue value)
        {
            value = null;
            try
            {
                value = Get(key);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public virtual TValue this[string key]
        {
            get
            {
                // Every exception from Get is replaced by KeyNotFoundException, so storage or
                // deserialization errors also surface as a missing key.
                try
                {
                    return Get(key);
                }
                catch
                {
                    throw new KeyNotFoundException("The blob name does not exist in this container");
                }
            }
            set
            {
                // Writes unconditionally, replacing any blob already stored under the key.
                Set(key, value);
            }
        }


        public ICollection<TValue> Values
        {
            get
            {
                // Blobs are read in parallel into a ConcurrentBag, so the order of Values does not
                // follow the order of Keys.
                var results = new ConcurrentBag<TValue>();
                Parallel.ForEach(this.Keys, b =>
                {
                    results.Add(Get(b));
                });
                return results.ToArray();
            }
        }




        public void Add(KeyValuePair<string, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Matches on the key alone; the value in the pair is not compared.
        /// </summary>
        public bool Contains(KeyValuePair<string, TValue> item)
        {
            return ContainsKey(item.Key);
        }

        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public int Count
        {
            // Lists the whole container on each call to count it.
            get { return this.Keys.Count; }
        }

        public bool IsReadOnly { get { return false; } }

        public bool Remove(KeyValuePair<string, TValue> item)
        {
            return Remove(item.Key);
        }

        public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
        {
            return new BlobDictEnumerator<TValue>(this);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }


    /// <summary>
    /// Enumerates a snapshot of blob names taken when it is created, and fetches each value from
    /// storage only when Current is read.
    /// </summary>
    public class BlobDictEnumerator<TValue> : IEnumerator<KeyValuePair<string, TValue>> where TValue : class
    {
        private BlobDict<TValue> _dict;
        private int _count;
        private string[] _blobNames;
        private int _position = -1;

        public BlobDictEnumerator(BlobDict<TValue> dict)
        {
            _dict = dict;
            _count = _dict.Count;
            _blobNames = _dict.Keys.ToArray();
        }

        public KeyValuePair<string, TValue> Current
        {
            get
            {
                var key = _blobNames[_position];
                // Each read of Current downloads and deserializes the blob again, so reading it
                // twice costs two fetches.
                return new KeyValuePair<string, TValue>(key, _dict[key]);
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// Advances first and then tests, so the first call moves from -1 to index 0; with no blobs
        /// it returns false at once.
        /// </summary>
        public bool MoveNext()
        {
            _position++;
            return (_position < _count);
        }

        public void Reset()
        {
            _position = -1;
        }

        public void Dispose()
        {
            _blobNames = null;
        }
    }
}
