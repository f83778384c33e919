/*
 * Keeps a string-to-string result dictionary whose lasting form is an XML byte array in the public
 * serializedDictionary field, so only the bytes and their length travel when the object is
 * serialized. The TempDictionary property rebuilds the dictionary from those bytes on first access
 * and caches it. Every mutating call then writes the whole dictionary back through ToByteArray,
 * which keeps the two forms in step. Reads never touch the bytes once the cache exists. ToString
 * renders the entries as a report, and UpdateFromProxyResults merges another instance's entries
 * into this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public class DetailedResults
    {
        /// <summary>
        /// XML of the whole dictionary; null means nothing has been written yet, which toDictionary
        /// turns into an empty dictionary.
        /// </summary>
        public byte[] serializedDictionary;
        /// <summary>
        /// Byte count from the last serialization, used only to size the stream for the next one.
        /// </summary>
        public Int64 lengthOfBytes;
        /// <summary>
        /// Excluded from serialization so that, after a round trip, the cache is rebuilt from
        /// serializedDictionary.
        /// </summary>
        [NonSerialized]
        private SerializableDictionary<string, string> _tempDictionary;

        public Int64 Count
        {
            get
            {
                return TempDictionary.Count;
            }
        }

        public void AddOrUpdate(string key, string newValue)
        {
            if (TempDictionary.ContainsKey(key))
            {
                TempDictionary[key] = newValue;
            }
            else
            {
                TempDictionary.Add(key, newValue);
            }

            // Re-serializes the full dictionary after each single change, so the cost grows with
            // the total number of entries.
            ToByteArray(TempDictionary);
        }

        /// <summary>
        /// Unlike AddOrUpdate, an existing key keeps its old value, but the bytes are rewritten
        /// either way.
        /// </summary>
        public void Add(string key, string newValue)
        {
            if (!TempDictionary.ContainsKey(key))
            {
                TempDictionary.Add(key, newValue);
            }

            ToByteArray(TempDictionary);
        }

        public void Remove(string key)
        {
            if (TempDictionary.ContainsKey(key))
            {
                TempDictionary.Remove(key);
            }

            ToByteArray(TempDictionary);
        }

        public List<string> Keys
        {
            get
            {
                return TempDictionary.Keys.ToList();
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the key is absent; TryGetValue avoids that.
        /// </summary>
        public string value(string key)
        {
            return TempDictionary[key];
        }

        public bool ContainsKey(string key)
        {
            return TempDictionary.ContainsKey(key);
        }

        public bool TryGetValue(string key, out string value)
        {
            return TempDictionary.TryGetValue(key, out value);
        }

        /// <summary>
        /// Lazy cache: the first member to touch the dictionary deserializes serializedDictionary
        /// once, and later calls reuse that result.
        /// </summary>
        private SerializableDictionary<string, string> TempDictionary
        {
            get
            {
                if (_tempDictionary == null)
                {
                    _tempDictionary = toDictionary();
                }
                return _tempDictionary;
            }
        }

        private SerializableDictionary<string, string> toDictionary()
        {
            //try to deserialize it
            if (serializedDictionary != null)
            {
                try
                {
                    // First attempt reads with the serializer's default XML namespace.
                    XmlSerializer mySerializer = new XmlSerializer(typeof(SerializableDictionary<string, string>));
                    MemoryStream myMemoryStream = new MemoryStream(serializedDictionary, 0, serializedDictionary.Length);
                    return ((SerializableDictionary<string, string>)mySerializer.Deserialize(myMemoryStream));
                }
                catch (System.Exception exDeserial1)
                {
                    //try one more
                    try
                    {
                        //for backcompatibility
                        XmlSerializer mySerializer = new XmlSerializer(typeof(SerializableDictionary<string, string>), "GALLANIX.Common.Types");
                        // Second attempt reads with "GALLANIX.Common.Types" as the default
                        // namespace, for payloads written that way.
                        MemoryStream myMemoryStream = new MemoryStream(serializedDictionary, 0, serializedDictionary.Length);
                        return ((SerializableDictionary<string, string>)mySerializer.Deserialize(myMemoryStream));
                    }
                    catch
                    {
                        //can't do anything about it - we don't know what's wrong so just report it in the results and move on
                        try
                        {
                            // When neither read works, the returned dictionary describes the
                            // failure under the keys reason, exception (the first attempt's
                            // error), length and undeserialized (the raw bytes decoded as UTF-8).
                            // Because this dictionary is cached, the next mutation serializes the
                            // report in place of the unreadable bytes.
                            SerializableDictionary<string, string> results = new SerializableDictionary<string, string>();
                            results.Add("reason", "DetailedResults could not be deserialized");
                            results.Add("exception", exDeserial1.ToString());
                            results.Add("length", string.Format("{0}", serializedDictionary.Length));
                            results.Add("undeserialized", Encoding.UTF8.GetString(serializedDictionary));
                            return results;
                        }
                        catch
                        { }

                        //fall through to exit the method
                    }
                }
            }

            // Reached for null bytes, or when building the failure report itself throws.
            return new SerializableDictionary<string, string>();
        }

        private void ToByteArray(SerializableDictionary<string, string> dictionary)
        {
            try
            {
                //try to serialize the dictionary
                XmlSerializer mySerializer = new XmlSerializer(typeof(SerializableDictionary<string, string>));
                // Sizes the stream from the last length plus 1000: a previous write of 2,500 bytes
                // gives a capacity of 3,500, and the first write gives 1000.
                MemoryStream myMemoryStream = new MemoryStream((int)(lengthOfBytes + 1000));
                mySerializer.Serialize(myMemoryStream, dictionary);
                lengthOfBytes = myMemoryStream.Length;
                serializedDictionary = myMemoryStream.ToArray();
            }
            catch (Exception e)
            {
                // Wraps any serializer error so callers see one exception type, with the cause as
                // InnerException. Both fields keep their previous values, because they are
                // assigned only after Serialize succeeds.
                throw new Exception("Can't serialize the detailed results dictionary", e);
            }
        }

        /// <summary>
        /// A call with no arguments binds to object.ToString, not to this overload, so a bool must
        /// be passed to get this report. Example: the entries a=Completed, b=Timeout and
        /// PASSWORD=x, with the default, give the error header, then "b: Timeout" and "PASSWORD:
        /// **".
        /// </summary>
        public string ToString(bool hideCompleted = true)
        {
            StringBuilder sb = new StringBuilder();
            if (hideCompleted)
            {
                sb.AppendLine(string.Format("Action Detailed Error Results:"));
            }
            else
            {
                sb.AppendLine(string.Format("Action Detailed Results:"));
            }

            foreach (string key in TempDictionary.Keys)
            {
                string strValue = value(key);
                // Password keys match case-insensitively and are always printed masked, whatever
                // their value and whatever hideCompleted is.
                if (key.ToLower() == "password")//mask the password
                {
                    sb.AppendLine(string.Format("{0}: {1}", key, "**"));
                }
                else
                {
                    // Only the exact, case-sensitive value "Completed" is hidden.
                    if (hideCompleted == false || strValue != "Completed")
                    {
                        sb.AppendLine(string.Format("{0}: {1}", key, strValue));
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Values from proxyResults overwrite matching keys, and each key triggers its own full
        /// re-serialization of this instance.
        /// </summary>
        public void UpdateFromProxyResults(DetailedResults proxyResults)
        {
            foreach (var key in proxyResults.Keys)
            {
                this.AddOrUpdate(key, proxyResults.value(key));
            }
        }
    }
}
