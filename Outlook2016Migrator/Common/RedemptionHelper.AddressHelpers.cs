using Redemption;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Diagnostics;

namespace Common
{


    
    /// <summary>
    /// Perform some common Redemption operations behind a helper facade.
    /// </summary>
    public partial class RedemptionHelper : IRedemptionHelper
    {


        /// <summary>
        /// Clear out the cached offline address book files.
        /// </summary>
        public bool ClearOfflineAddressBook()
        {
            bool isError = false;
            try
            {
                OfficeHelper.ForceOfflineAddressBookCacheUpdate();
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception in ClearOfflineAddressBook", e, TraceEventType.Error, 7575757);
            }
            return isError;
        }


        /// <summary>
        /// Take a name string in the form "Preferred Name &lt;address&gt;" and eliminate the bracketed portion 
        /// to get just "Preferred Name" alone.
        /// </summary>
        /// <param name="name">Name string, or a name/email string in the form Name&lt;address&gt;</param>
        /// <returns>Name string part</returns>
        public string EliminateGTBracketPortionFromName(string name)
        {
            int bracketIndex = name.IndexOf("<");
            if (bracketIndex < 0)
            {
                // With no '<', the whole string comes back, trimmed, so a bare name or bare
                // address passes through unchanged apart from whitespace.
                return name.Trim();
            }
            // Only text before the first '<' is kept; anything after a closing '>' is dropped too.
            return name.Substring(0, bracketIndex).Trim();
        }


        /// <summary>
        /// Pull a bracketed or parenthesized address out of a name string.
        /// </summary>
        /// <param name="name">Name string, or a name/email string in the form: Name (address) or Name &lt;address&gt;</param>
        /// <returns>A valid Email portion in the string if possible or empty string otherwise</returns>
        public string ExtractEmailAddressFromString(string name)
        {
            // Any exception, such as a null name or a negative length when the closing mark comes
            // before the opening one, is logged and the method falls through to an empty string.
            try
            {
                if (name.Contains("<") && name.Contains("@") && name.Contains(".") && name.Contains(">") && (name.IndexOf(">") > name.IndexOf(".", name.IndexOf("@")) + 1) && (name.IndexOf(".", name.IndexOf("@")) > name.IndexOf("@") + 1))
                {
                    // return the portion of the string in brackets
                    int startSubString = name.IndexOf("<") + 1;
                    int lengthSubString = name.IndexOf(">") - startSubString;
                    string subString = name.Substring(name.IndexOf("<") + 1, lengthSubString).Trim();
                    return subString;
                }
                else if (name.Contains("(") && name.Contains("@") && name.Contains(".") && name.Contains(")") && (name.IndexOf(")") > name.IndexOf(".", name.IndexOf("@")) + 1) && (name.IndexOf(".", name.IndexOf("@")) > name.IndexOf("@") + 1))
                {
                    // return the portion of the string in parenthesis
                    int startSubString = name.IndexOf("(") + 1;
                    int lengthSubString = name.IndexOf(")") - startSubString;
                    string subString = name.Substring(name.IndexOf("(") + 1, lengthSubString).Trim();
                    return subString;
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log($"Exception in ExtractEmailAddressFromString on name '{name}'", e, TraceEventType.Error, 7575757);
            }
            // Empty, never null, means no address was found, so callers can test the result
            // without a null check.
            return String.Empty;
        }

        /// <summary>
        /// Determine if the newAACCollection already contains the name/email string.
        /// </summary>
        /// <param name="newAACCollection">Entry previously added to collection which we will check against other names.</param>
        /// <param name="name">Name string which may contain email address in the form Name&lt;address&gt;</param>
        /// <param name="smtpAddress">Expected SMTP email address of the name.</param>
        /// <returns>True if the name is present with the same address, False otherwise</returns>
        public bool isAddressPresentInCollection(AutocompleteItemCollection newAACCollection, string name, string smtpAddress)
        {
            foreach (AutocompleteItem item in newAACCollection)
            {
                // Names compare case-insensitively, and so do addresses below.
                if (item.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only the first item whose name matches decides the result. Later items with
                    // the same name are never examined.
                    if (item.SMTPAddress.Equals(smtpAddress, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ClientAppLogging.Log($"Autocomplete collection already contains '{name}' with the address '{item.SMTPAddress}'", TraceEventType.Warning, 0);
                        return true;
                    }
                    else
                    {
                        ClientAppLogging.Log($"Autocomplete collection already contains '{name}' with a different address '{item.SMTPAddress}' than '{smtpAddress}'", TraceEventType.Warning, 0);
                        // A name match with a different address counts as not present, so the
                        // caller may add a second entry under the same name.
                        return false;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Resolve a name string into an recipient entry using Redemption RDOAddressEntries.
        /// </summary>
        /// <param name="gal">Redemption GAL list</param>
        /// <param name="name">Name string, must be formatted in the special way for bracketed entries, see EliminateGTBracketPortionFromName()</param>
        /// <returns>Redemption RDOAddressEntries</returns>
        public RDOAddressEntries SafeResolveNameExInGAL(RDOAddressList gal, string name)
        {
            try
            {
                // Any failure to resolve, including an ambiguous or unknown name, is reported as
                // null rather than thrown. Callers must check for null.
                return gal.ResolveNameEx(name);
            }
            catch (Exception)
            {
                ClientAppLogging.Log($"Name '{name}' not found in GAL", TraceEventType.Verbose, 0);
            }
            return null;
        }
        /// <summary>
        /// Convert from Redemption nick name entry to recipient entry.
        /// </summary>
        /// <param name="item">Redemption nickname entry from previously resolved GAL contact</param>
        /// <returns>Redemption AddressEntry</returns>
        public RDOAddressEntry SafeGetAddressEntry(RDONickName item)
        {
            try
            {
                // A nickname whose address entry cannot be fetched yields null. The failure is
                // logged only at verbose level so that bulk migration logs stay quiet.
                RDOAddressEntry nickObject = item.GetAddressEntry();
                return nickObject;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($@"Can't perform GetAddressEntry on item '{item.DisplayAs}' type '{item.AddressType}' Exception: {ex.ToString()}", TraceEventType.Verbose, 0);
            }
            return null;
        }
    }
}
