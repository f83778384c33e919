/*
 * Holds an Azure storage connection string as a key/value dictionary, built either by parsing the
 * raw semicolon-separated text or from its parts. Both constructors ensure the protocol, account
 * name and account key are present. The typed properties read and write that dictionary, and
 * GetRawConnectionString writes the known keys back out in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.Common.Types.Azure
{
    public class AzureStorageConnectionString
    {
        /// <summary>
        /// Null or empty input throws ArgumentNullException, unparseable text throws a plain
        /// Exception, and a missing required key throws ArgumentException naming that key. Keys
        /// match case-sensitively, so "accountname=x" fails the check; unknown keys are kept but
        /// never written back out.
        /// </summary>
        public AzureStorageConnectionString(string connStr)
        {
            if (string.IsNullOrEmpty(connStr))
            {
                throw new ArgumentNullException(nameof(connStr));
            }

            if (!TryParseRawConnectionString(connStr, out _propertyLkup))
            {
                throw new Exception("Failed to parse Azure storage account connection string");
            }

            if (!_propertyLkup.ContainsKey("DefaultEndpointsProtocol"))
            {
                throw new ArgumentException("Connection missing argument", "DefaultEndpointsProtocol");
            }

            if (!_propertyLkup.ContainsKey("AccountName"))
            {
                throw new ArgumentException("Connection missing argument", "AccountName");
            }

            if (!_propertyLkup.ContainsKey("AccountKey"))
            {
                throw new ArgumentException("Connection missing argument", "AccountKey");
            }
        }

        /// <summary>
        /// Builds the dictionary directly; the protocol defaults to https and the suffix is added
        /// only when non-empty, so both constructors agree on which keys can exist.
        /// </summary>
        public AzureStorageConnectionString(string accountName, string accountKey, string endpointSuffix = default(string), string defaultEndpointsProtocol = "https")
        {
            if (string.IsNullOrEmpty(defaultEndpointsProtocol))
            {
                throw new ArgumentNullException(nameof(defaultEndpointsProtocol));
            }

            if (string.IsNullOrEmpty(accountName))
            {
                throw new ArgumentNullException(nameof(accountName));
            }

            if (string.IsNullOrEmpty(accountKey))
            {
                throw new ArgumentNullException(nameof(accountKey));
            }

            _propertyLkup = new Dictionary<string, string>()
            {
                { "DefaultEndpointsProtocol", defaultEndpointsProtocol },
                { "AccountName", accountName },
                { "AccountKey", accountKey },
            };

            if (!string.IsNullOrEmpty(endpointSuffix))
            {
                _propertyLkup.Add("EndpointSuffix", endpointSuffix);
            }
        }

        /// <summary>
        /// Emits the keys in a fixed order whatever the input order was. For example, name "acct",
        /// key "k" and suffix "s" give
        /// "DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=k;EndpointSuffix=s", and a
        /// null or empty suffix drops the last segment.
        /// </summary>
        public string GetRawConnectionString()
        {
            string connStr = $"DefaultEndpointsProtocol={DefaultEndpointsProtocol};AccountName={AccountName};AccountKey={AccountKey}";
            if (!string.IsNullOrEmpty(EndpointSuffix))
            {
                connStr += $";EndpointSuffix={EndpointSuffix}";
            }

            return connStr;
        }

        /// <summary>
        /// Both constructors insert this key, so the getter cannot miss it; the setter refuses null
        /// or empty to keep a usable value. The account name and key below follow the same rule.
        /// </summary>
        public string DefaultEndpointsProtocol
        {
            get => _propertyLkup["DefaultEndpointsProtocol"];

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Connection missing argument", "DefaultEndpointsProtocol");
                }

                _propertyLkup["DefaultEndpointsProtocol"] = value;
            }
        }

        public string AccountName
        {
            get => _propertyLkup["AccountName"];

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Connection missing argument", "AccountName");
                }

                _propertyLkup["AccountName"] = value;
            }
        }

        public string AccountKey
        {
            get => _propertyLkup["AccountKey"];

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Connection missing argument", "AccountKey");
                }

                _propertyLkup["AccountKey"] = value;
            }
        }

        /// <summary>
        /// Unlike the required keys, null or empty may be stored here; the getter returns it
        /// unchanged, and GetRawConnectionString then omits the segment.
        /// </summary>
        public string EndpointSuffix
        {
            get
            {
                return (_propertyLkup.ContainsKey("EndpointSuffix")) ?
                _propertyLkup["EndpointSuffix"] : null;
            }
            set
            {
                _propertyLkup["EndpointSuffix"] = value;
            }
        }

        /// <summary>
        /// Attempts to parse a raw Azure storage connection string into a dictionary of key-value pairs
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="propertyLkup"></param>
        /// <returns>Success flag</returns>
        private bool TryParseRawConnectionString(string connStr, out Dictionary<string, string> propertyLkup)
        {
            try
            {
                // Splits on ';' and takes each segment's key before its first '=' and its value
                // after it, so "A=1;B=x=y" gives A "1" and B "x=y", with no trimming. A segment
                // without '=', such as the empty one after a trailing ';', or a repeated key
                // throws here and is reported as false.
                propertyLkup = connStr.Split(new char[] { ';' }).ToDictionary(x => x.Substring(0, x.IndexOf('=')), y => y.Substring(y.IndexOf('=') + 1));
                return true;
            }
            catch
            {
                propertyLkup = null;
                return false;
            }
        }

        

        #region INSTANCE VARIABLES
        /// <summary>
        /// The single store behind every property; both constructors always set it.
        /// </summary>
        private Dictionary<string, string> _propertyLkup;

        #endregion
    }
}
