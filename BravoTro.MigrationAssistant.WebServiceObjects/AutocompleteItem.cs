/*
 * Turns a directory suggestion into one display line. Name is the preferred nickname and
 * DisplayName the fallback; the result is either the bare SMTP address or "nickname <address>".
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Defines a suggestion contained within an autocomplete entry
    /// </summary>
    [DataContract(Namespace = "")]
    public class AutocompleteItem
    {
        [DataMember]
        public string Type;

        [DataMember]
        public string Name;

        [DataMember]
        public string DisplayName;

        [DataMember]
        public string SMTPAddress;

        /// <summary>
        /// Any exception, such as a null SMTPAddress reaching ToLower, goes to the catch, which
        /// returns Name with the raw address.
        /// </summary>
        public string nicknameEntry()
        {
            try
            {
                string prospectNickname = Name;
                if (string.IsNullOrEmpty(prospectNickname))
                {
                    prospectNickname = DisplayName;
                }

                // The address is lower-cased once, so all later comparisons against it ignore
                // case.
                string prospectAddress = SMTPAddress.ToLower();

                if ((string.IsNullOrEmpty(prospectNickname) || prospectNickname.ToLower() == prospectAddress))
                {
                    return SMTPAddress; // we don't have a nickname because it is the same as the address
                }
                if (prospectNickname.Contains('(') &&
                    (prospectNickname.ToLower().Contains(prospectAddress)))
                {
                    int indexStripParenthesis = prospectNickname.IndexOf('(');
                    prospectNickname = prospectNickname.Substring(0, indexStripParenthesis) +
                                       prospectNickname.Substring(indexStripParenthesis).ToLower()
                                           .Replace($"({prospectAddress})", "");
                    prospectNickname = prospectNickname.Trim();
                }

                if (string.IsNullOrEmpty(prospectNickname))
                    return SMTPAddress;

                // If the address is empty at this point, only the nickname is returned.
                if (string.IsNullOrEmpty(SMTPAddress))
                    return prospectNickname;

                if (prospectNickname.ToLower() == prospectAddress)
                    return SMTPAddress;

                // Each '@' becomes " at ", so the part before the brackets holds no address-like
                // text; for example "a@b" gives "a at b <...>".
                if (prospectNickname.Contains('@'))
                {
                    prospectNickname = prospectNickname.Replace("@", " at ");
                }

                return $"{prospectNickname} <{SMTPAddress}>";
            }
            catch (Exception)
            {
                return $"{Name} <{SMTPAddress}>";
            }
        }
    }
}
