/*
 * Shared static support text that other code can show when a user needs help.
 */
using System.Xml.Serialization;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class BravoTroHelp
    {
        public static string ContactSupportNumber = "";
        public static string ContactSupport = "Please contact your migration consultant for assistance.";
    }
}
