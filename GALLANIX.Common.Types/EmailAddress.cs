/*
 * Parses a free-form address string, with or without a display name, into display, local and
 * domain parts. It then builds a normalised Address from those parts and rejects anything that
 * fails a stricter address pattern. Parsing happens only in the string constructor; the other
 * parameterised constructors chain into it and then set DisplayName or AddressType. Identity is
 * the Address string alone: Equals, GetHashCode, ToKey and both operators compare it. Two
 * instances with different display names or original text are therefore equal when their Address
 * matches, and this is what lets hash sets of this type reject duplicates.
 */
using System;
using System.Text.RegularExpressions;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public class EmailAddress : IEmailAddress, IKeyable<string>
    {
        public enum EmailAddressType
        {
            Unknown,
            Mailbox,
            DistributionList,
            Alias,
            Shared,
            PublicFolder
        }

        private static readonly string _DISPLAY_GROUP = @"(?<DISPLAY>[^<>""]*)";
        private static readonly string _LOCAL_GROUP = @"(?<LOCAL>[^<>""\s]*)";
        private static readonly string _DOMAIN_GROUP = @"(?<DOMAIN>[^<>""\s]*)";
        /// <summary>
        /// First form: an optional quoted display name, then local@domain. The address must follow
        /// the line start, "&lt;", a quote or whitespace, and may be followed by "&gt;" or a quote.
        /// </summary>
        private static readonly string _DISP_FMT_1 = string.Format(@"(""{0}""[^<>]*)?(^|<|\""|\s){1}@{2}(>|\"")?", _DISPLAY_GROUP, _LOCAL_GROUP, _DOMAIN_GROUP);
        /// <summary>
        /// Second form: an unquoted display name followed by &lt;local@domain&gt;.
        /// </summary>
        private static readonly string _DISP_FMT_2 = string.Format(@"{0}[^<>]*<{1}@{2}>", _DISPLAY_GROUP, _LOCAL_GROUP, _DOMAIN_GROUP);
        private static readonly Regex _DISP_REGEX = new Regex(string.Format(@"({0}|{1})", _DISP_FMT_1, _DISP_FMT_2), RegexOptions.Compiled);
        private static readonly Regex _ADDR_REGEX = new Regex(@"^([a-zA-Z0-9/!#_&%~\?\|\*\-\'\.\=\+\$]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,20}|[0-9]{1,3})(\]?)$", RegexOptions.Compiled);

        public string OriginalString { get; set; }
        public string DisplayName { get; set; }
        public string AlternateDisplayName { get; set; }

        public string Local { get; set; }
        public string Domain { get; set; }
        public string CompanyDomain { get; set; }
        public string Address { get; set; }

        public EmailAddressType AddressType { get; set; }

        /// <summary>
        /// Leaves all string properties null and AddressType at Unknown, its zero value, with no
        /// parsing or validation.
        /// </summary>
        public EmailAddress()
        {
        }

        public EmailAddress(string displayName, string emailAddress)
            : this(emailAddress, false)
        {
            DisplayName = displayName;
        }

        public EmailAddress(string emailAddress, EmailAddressType emailAddressType)
            : this(emailAddress, false)
        {
            AddressType = emailAddressType;
        }

        public EmailAddress(string displayName, string emailAddress, EmailAddressType emailAddressType)
            : this(displayName, emailAddress)
        {
            AddressType = emailAddressType;
        }

        /// <summary>
        /// Throws ArgumentNullException for null or empty input. Throws FormatException when
        /// neither display form matches, or when the assembled Address fails _ADDR_REGEX.
        /// </summary>
        public EmailAddress(string emailAddress, bool preserveCasingOfEmailAddressParts = false)
        {
            // Make sure the email address is not null or empty
            if (string.IsNullOrEmpty(emailAddress)) { throw new ArgumentNullException("emailAddress"); }

            // Attempt to parse out the parts of the email address
            Match match = _DISP_REGEX.Match(emailAddress.Trim());
            if (!match.Success) { throw new FormatException("Improperly formatted email address: " + emailAddress); }

            // Keeps the untrimmed input, display name included; ToString returns it.
            OriginalString = emailAddress;
            DisplayName = match.Groups["DISPLAY"].Value.Trim();
            Local = match.Groups["LOCAL"].Value.Trim();
            // If the bool is true, the local part is left as-is
            // If the bool is false, it's made lower case.
            if (!preserveCasingOfEmailAddressParts)
            {
                Local = Local.ToLower();
            }
            Domain = match.Groups["DOMAIN"].Value.Trim().ToLower();
            if (!preserveCasingOfEmailAddressParts)
            {
                Domain = Domain.ToLower();
            }

            CompanyDomain = ICANN.ExtractSecondLevelDomain(Domain);

            // If the parts are populated, then set the address
            if (!string.IsNullOrEmpty(Local) && !string.IsNullOrEmpty(Domain))
            {
                // When either part is empty, Address stays null, IsValid rejects it, and the
                // constructor throws.
                Address = string.Format("{0}@{1}", Local, Domain);
            }

            if (!IsValid(Address)) { throw new FormatException("Improperly formatted email address"); }
        }

        public static bool IsValid(string address)
        {
            return (address != null) && _ADDR_REGEX.IsMatch(address);
        }

        /// <summary>
        /// Any exception from the constructor, including the one for null or empty input, becomes a
        /// false return with emailAddress set to null.
        /// </summary>
        public static bool TryParse(string address, out EmailAddress emailAddress)
        {
            try
            {
                emailAddress = new EmailAddress(address, false);
                return true;
            }
            catch
            {
                emailAddress = null;
                return false;
            }
        }

        /// <summary>
        /// Domain is stored lower-cased, so the argument is trimmed and lower-cased to match. A
        /// null argument throws NullReferenceException.
        /// </summary>
        public bool InDomain(string domain)
        {
            return Domain == domain.Trim().ToLower();
        }

        public override string ToString()
        {
            return this.OriginalString;
        }

        public string ToKey()
        {
            return Address;
        }

        public override int GetHashCode()
        {
            return ToKey().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            EmailAddress other = obj as EmailAddress;
            return other != null && this.ToKey() == other.ToKey();
        }

        #region Operator Overrides

        public static bool operator ==(EmailAddress a, EmailAddress b)
        {
            // ReferenceEquals covers both the same instance and both sides null. The casts to
            // object below keep the null checks from recursing into this operator.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a.Equals(b);
        }

        public static bool operator !=(EmailAddress a, EmailAddress b)
        {

            if (ReferenceEquals(a, b))
            {
                return false;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return true;
            }

            return !a.Equals(b);
        }

        #endregion
    }
}
