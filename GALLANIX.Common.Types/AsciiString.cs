/*
 * Holds text as ASCII bytes and converts implicitly to and from string. Equality and hashing
 * compare the byte contents, and a process-wide table can intern values by that equality. A
 * default instance has no byte array and stands for a null string, which is distinct from an empty
 * one.
 */
using System;
using System.Text;
using System.Collections.Concurrent;

namespace GALLANIX.Common.Types {
    [System.Diagnostics.DebuggerDisplay("{ToString()}")]
    public struct AsciiString {
        /// <summary>
        /// Keyed by content equality, so every interned value with the same bytes maps to the first
        /// instance stored, and they share its byte array.
        /// </summary>
        private static readonly ConcurrentDictionary<AsciiString, AsciiString> _internedStrings = new ConcurrentDictionary<AsciiString, AsciiString>();

        private byte[] _chars;

        public static AsciiString Intern(AsciiString str) {
            return _internedStrings.GetOrAdd(str, str);
        }

        public int Length {
            get {
                if (_chars != null) return _chars.Length;
                return 0;
            }
        }

        public bool IsNull {
            get {
                return _chars == null;
            }
        }


        public char this[int index] {
            get {
                if (_chars == null)
                    throw new InvalidOperationException("Cannot use char indexer, because this AsciiString is null");

                // A byte above 127 comes back as '?' rather than a char outside the ASCII range.
                if (index < 0 || index >= _chars.Length)
                    throw new ArgumentException(string.Format("The index must be within range from 0 to {0}, but got {1}", _chars.Length - 1, index), "index");

                byte basicLatinChar = _chars[index];
                if (basicLatinChar > 127)
                    return '?';

                return (char)basicLatinChar;
            }
        }

        public static implicit operator string(AsciiString str) {
            return str.ToString();
        }

        public static implicit operator AsciiString(string str) {
            return FromString(str);
        }

        public static bool operator ==(AsciiString str1, AsciiString str2) {
            // Two null values are equal, but null never equals an empty string, since only one has
            // a byte array.
            if (str1._chars == null)
                return str2._chars == null;

            if (str2._chars == null)
                return false;

            if (str1._chars.Length != str2._chars.Length)
                return false;

            for (int i = 0; i < str1._chars.Length ; i++) {
                if (str1._chars[i] != str2._chars[i])
                    return false;
            }

            return true;
        }

        public static bool operator !=(AsciiString str1, AsciiString str2) {
            return !(str1 == str2);
        }


        public static AsciiString FromString(string str) {
            var asciiString = new AsciiString();
            if(str != null)
                asciiString._chars = Encoding.ASCII.GetBytes(str);
            return asciiString;
        }

        public override string ToString() {
            if (_chars == null)
                return null;

            return Encoding.ASCII.GetString(_chars);
        }

        public override int GetHashCode() {
            int hash = 0;
            if (_chars != null) {
                for (int i = 0; i < _chars.Length; i++) {
                    // Wraps on overflow in an unchecked context. For "AB": 'A' gives
                    // 0*997+(65^0)=65, then (65<<7)*997+(66^65) = 8295040+3 = 8295043. Null and
                    // empty both hash to 0.
                    hash = ((hash << 7) * 997 + (_chars[i] ^ hash));
                }
            }
            return hash;
        }

        public override bool Equals(object obj) {
            // A null object matches only a null AsciiString.
            if (obj == null) return IsNull;

            if (obj.GetType() == typeof(AsciiString))
                return ((AsciiString)obj) == this;

            var str = obj as string;
            // A string is compared as text against this value's decoded string.
            if (str != null)
                return str == (string)this;

            return false;
        }
    }
}
