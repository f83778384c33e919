/*
 * Parses, compares and prints domain names of the form tenant.onmicrosoft.suffix. A string is
 * matched against a regular expression, and its two captured parts become the tenant name and
 * suffix of an immutable instance. ToString joins them back with ".onmicrosoft.". Equality and
 * hashing both ignore case ordinally, so equal instances hash alike as dictionary keys. The
 * implicit conversions go through Parse and ToString, so converting a string that does not match
 * throws.
 */
using System;
using System.Text.RegularExpressions;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Represents a given on-Microsoft domain.
    /// </summary>
    public sealed class OnMicrosoftDomain
    {
        /// <summary>
        /// Both groups are greedy and need at least one character. For
        /// "a.onmicrosoft.b.onmicrosoft.com", group 1 is "a.onmicrosoft.b" and group 2 is "com",
        /// because the split falls at the last ".onmicrosoft." that still leaves a non-empty
        /// suffix.
        /// </summary>
        private static readonly Regex OnMicrosoftDomainRegEx = new Regex(@"^(.+)\.onmicrosoft\.(.+)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Initializes a new instance of the <see cref="OnMicrosoftDomain"/> class.
        /// </summary>
        /// <param name="tenantName">Name of the tenant.</param>
        /// <param name="domainSuffix">The domain suffix.</param>
        public OnMicrosoftDomain(string tenantName, string domainSuffix)
        {
            if (string.IsNullOrEmpty(tenantName))
            {
                throw new ArgumentNullException("tenantName");
            }

            if (string.IsNullOrEmpty(domainSuffix))
            {
                throw new ArgumentNullException("domainSuffix");
            }

            TenantName = tenantName;
            // Interning makes equal suffix strings share one pooled instance.
            DomainSuffix = string.Intern(domainSuffix);
        }

        public string TenantName { get; private set; }
        public string DomainSuffix { get; private set; }

        public override string ToString()
        {
            return TenantName + ".onmicrosoft." + DomainSuffix;
        }

        public override int GetHashCode()
        {
            // Scaling the tenant hash before the XOR keeps instances with swapped tenant and
            // suffix values from always colliding.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(TenantName) * 15487399 ^ StringComparer.OrdinalIgnoreCase.GetHashCode(DomainSuffix);
        }

        public override bool Equals(object obj)
        {
            // A non-OnMicrosoftDomain argument becomes null through "as", and because this
            // instance is not null, the result is false.
            return this == obj as OnMicrosoftDomain;
        }

        public static bool operator ==(OnMicrosoftDomain onMicrosoftDomain1, OnMicrosoftDomain onMicrosoftDomain2)
        {
            if (ReferenceEquals(onMicrosoftDomain1, null) && ReferenceEquals(onMicrosoftDomain2, null))
            {
                return true;
            }

            if (ReferenceEquals(onMicrosoftDomain1, null) || ReferenceEquals(onMicrosoftDomain2, null))
            {
                return false;
            }

            return string.Equals(
                    onMicrosoftDomain1.TenantName,
                    onMicrosoftDomain2.TenantName,
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    onMicrosoftDomain1.DomainSuffix,
                    onMicrosoftDomain2.DomainSuffix,
                    StringComparison.OrdinalIgnoreCase);
        }

        public static bool operator !=(OnMicrosoftDomain onMicrosoftDomain1, OnMicrosoftDomain onMicrosoftDomain2)
        {
            return !(onMicrosoftDomain1 == onMicrosoftDomain2);
        }

        public static implicit operator string(OnMicrosoftDomain onMicrosoftDomain)
        {
            return onMicrosoftDomain.ToString();
        }

        public static implicit operator OnMicrosoftDomain(string onMicrosoftDomainName)
        {
            return Parse(onMicrosoftDomainName);
        }

        public static bool TryParse(string onMicrosoftDomainName, out OnMicrosoftDomain result)
        {
            // Null or empty input throws instead of returning false, so Parse and the implicit
            // conversion throw for it too.
            if (string.IsNullOrEmpty(onMicrosoftDomainName))
            {
                throw new ArgumentNullException("onMicrosoftDomainName");
            }

            Match match = OnMicrosoftDomainRegEx.Match(onMicrosoftDomainName);
            if (!match.Success)
            {
                result = null;
                return false;
            }

            string tenantName = match.Groups[1].Value;
            string domainSuffix = match.Groups[2].Value;
            result = new OnMicrosoftDomain(tenantName, domainSuffix);
            return true;
        }

        public static OnMicrosoftDomain Parse(string onMicrosoftDomainName)
        {
            OnMicrosoftDomain parsed;

            if (TryParse(onMicrosoftDomainName, out parsed))
            {
                return parsed;
            }

            // Reached only when the pattern fails to match, for example "contoso.com".
            throw new ArgumentException("Unrecognized on-Microsoft domain '" + onMicrosoftDomainName + "'.", "onMicrosoftDomainName");
        }
    }
}
