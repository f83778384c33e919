using System.Globalization;

namespace BravoTro.MigrationAssistant.Helpers
{
    public static class GlobalizationHelper
    {
        /// <summary>
        /// The culture of that name (e.g. "de-DE"), or null when there is no such culture.
        /// </summary>
        public static CultureInfo TryCreateCultureFromName(string name)
        {
            try
            {
                return CultureInfo.GetCultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }
    }
}
