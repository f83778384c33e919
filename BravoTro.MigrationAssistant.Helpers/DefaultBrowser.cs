/*
 * Hands a URL to the shell via Process.Start so the default handler opens it; exceptions are
 * logged rather than thrown, and callers receive null rather than a Process.
 */
using System;
using System.Diagnostics;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class DefaultBrowser
    {
        public static Process OpenOWA()
        {
            return OpenURL("https://mail.office365.com/");
        }

        public static Process OpenURL(string target)
        {
            try
            {
                Process.Start(target);
            }
            catch(Exception ex)
            {
                ClientAppLogging.Log("Exception opening OWA", ex);
            }

            return null;
        }
    }
}
