/*
 * Presents a template-matched slice of another string-keyed dictionary as a dictionary of its own.
 * Every key operation formats the caller's key into Template before it touches the inner
 * dictionary. Keys reverses that by matching inner keys against a regex built from the same
 * template, so enumeration and Count only see entries that fit it. DictFilterEnumerator walks a
 * snapshot of those keys and fetches each value back through the filter's indexer, while Values,
 * Clear and CopyTo throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers.IO
{
    public class DictFilter<TValue> : IDictionary<string, TValue> where TValue : class
    {
        protected IDictionary<string, TValue> _InnerDict { get; set; }
        public string Template { get; protected set; }

        /// <summary>
        /// Using '{0}' in template will place the key in that position.
        /// </summary>
        public DictFilter(string template, IDictionary<string, TValue> innerDict)
        {
            Template = template;
            _InnerDict = innerDict;
        }

        /// <summary>
        /// Example: Template "Log.{0}" and key "a.txt" give the inner key "Log.a.txt".
        /// </summary>
        private string GetFullKey(string key)
        {
            return string.Format(Template, key);
        }

        public void Add(string key, TValue value)
        {
            _InnerDict.Add(GetFullKey(key), value);
        }

        public bool ContainsKey(string key)
        {
            return _InnerDict.ContainsKey(GetFullKey(key));
        }

        /// <summary>
        /// Given '{0}' as a key in the template, this will parse the return value that was passed into the template.
        /// </summary>
        public ICollection<string> Keys
        {
            get
            {
                // "{0}" -> "(?<KEY>.*)"
                var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(Template).Replace("\\{0}", "(?<KEY>.*)") + "\\z";

                return
                    _InnerDict
                        .Keys
                        .Select(k => System.Text.RegularExpressions.Regex.Match(k, pattern)) // match each key against the pattern
                        .Where(m => (m.Success && !string.IsNullOrWhiteSpace(m.Groups["KEY"].Value))) // has a match
                        .Select(m => m.Groups["KEY"].Value) // get the value of the match
                        .ToArray(); // de-lazify
            }
        }

        public bool Remove(string key)
        {
            return _InnerDict.Remove(GetFullKey(key));
        }

        public bool TryGetValue(string key, out TValue value)
        {
            return _InnerDict.TryGetValue(GetFullKey(key), out value);
        }

        public TValue this[string key]
        {
            get { return _InnerDict[GetFullKey(key)]; }
            set { _InnerDict[GetFullKey(key)] = value; }
        }

        public ICollection<TValue> Values
        {
            get { throw new NotSupportedException(); }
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
        /// Checks to see if the key exists in the dictionary, indifferent of the value.
        /// </summary>
        public bool Contains(KeyValuePair<string, TValue> item)
        {
            return ContainsKey(item.Key);
        }

        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the computed key length.
        /// </summary>
        public int Count
        {
            // Each read rescans and regex-matches every inner key, so the cost grows with the
            // whole inner dictionary, not just the filtered part.
            get
            {
                // currently the same as the 'Keys' length
                return this.Keys.Count;
            }
        }

        public bool IsReadOnly
        {
            get { return _InnerDict.IsReadOnly; }
        }

        public bool Remove(KeyValuePair<string, TValue> item)
        {
            return Remove(item.Key);
        }

        public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
        {
            return new DictFilterEnumerator<TValue>(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>
    /// Takes the key list and count at construction, so entries added or removed later are not
    /// reflected in the walk; each Current reads its value live through the filter's indexer, which
    /// maps the key back to the inner key.
    /// </summary>
    public class DictFilterEnumerator<TValue> : IEnumerator<KeyValuePair<string, TValue>> where TValue : class
    {
        private DictFilter<TValue> _dict;
        private int _count;
        private string[] _keyNames = null;
        private int _position = -1;

        public DictFilterEnumerator(DictFilter<TValue> dict)
        {
            _dict = dict;
            _count = _dict.Count;

            _keyNames = _dict.Keys.ToArray();
        }

        public KeyValuePair<string, TValue> Current
        {
            get
            {
                string key = _keyNames[_position];

                return new KeyValuePair<string, TValue>(key, _dict[key]);
            }
        }

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        public bool MoveNext()
        {
            _position++;

            // Starts at -1, so the first call moves to index 0; returns false once the position
            // reaches the snapshot count, e.g. on the third call for two keys.
            return (_position < _count);
        }

        public void Reset()
        {
            _position = -1;
        }

        public void Dispose()
        {
            _keyNames = null;
        }
    }
}
