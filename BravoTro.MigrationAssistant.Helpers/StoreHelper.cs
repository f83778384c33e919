using System;
using System.Text.RegularExpressions;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class StoreHelper
    {
        private static Regex _storeDomainRegex = new Regex("[ -~]+@([ -~]+\\.[ -~]+) \\[[ -~]+\\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static string ExtractDomainFromStoreName(string storeName)
        {
            Match match = _storeDomainRegex.Match(storeName);

            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            // Any store name that does not match throws, so callers must catch this exception
            // rather than test for null.
            throw new ArgumentException();
        }
    }
}
