using System.Security.Cryptography;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    public enum InterventionLevelEnum
    {
        /// <summary>
        /// Values are explicit, so they must stay stable wherever the numbers are stored or sent.
        /// </summary>
        none = 0,
        recommended = 1,
        required = 2
    }
}
