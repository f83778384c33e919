/*
 * Builds a plain-text diagnostic report of the providers under one MAPI profile service, using the
 * Redemption ProfMan wrappers. Address-book services are reported with a single "Skip" line and no
 * provider listing. For other services, each provider gets a header line, then a block of property
 * values chosen by its resource type. Errors while reading names or providers become lines in the
 * report, so one bad provider does not end the listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using GALLANIX.Common.Types;
using Microsoft.Win32;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns the report as a multi-line string. serverIsConnectionPoint only matters for
        /// providers handled by the default branch, where it adds two more property lines.
        /// </summary>
        private static string GetProperyListOnProviders(ProfMan.Service service, bool serverIsConnectionPoint)
        {
            var builder = new StringBuilder();
            // Both placeholders are always replaced, either by the property value or by "--" when
            // reading it throws.
            string serviceDisplayName = "unidentified service";
            string serviceName = "unidentified service";
            try
            {
                serviceDisplayName = service.DisplayName;
            }
            catch (Exception)
            {
                serviceDisplayName = "--";
            }
            try
            {
                serviceName = service.ServiceName;
            }
            catch (Exception)
            {
                serviceName = "--";
            }
            // The name is uppercased before the prefix test, so the match ignores case. For
            // example, "Outlook Address Book" becomes "OUTLOOK ADDRESS BOOK" and matches, and the
            // method returns after one line.
            if (serviceName.ToUpper().StartsWith("OUTLOOK ADDRESS BOOK"))
            {
                builder.AppendLine(string.Format("Skip providers for Exchange Service: '{0}' - '{1}'", serviceName, serviceDisplayName));
                return builder.ToString();
            }
            if (serviceName.ToUpper().StartsWith("MOBILE ADDRESS BOOK"))
            {
                builder.AppendLine(string.Format("Skip providers for Exchange Service: '{0}' - '{1}'", serviceName, serviceDisplayName));
                return builder.ToString();
            }
            // Every provider line that follows belongs to the service named in this heading.
            builder.AppendLine(string.Format("List providers for Exchange Service: '{0}' - '{1}'", serviceName, serviceDisplayName));
            // Providers are addressed from 1 up to and including Count, so the collection is
            // indexed 1-based. Count is read again on every pass; if it is zero, only the heading
            // is returned.
            int j = 1;
            while ( j <= service.Providers.Count )
            {
                // This outer try catches failures in fetching the provider or writing its header,
                // and reports them by index j. The inner try reports failures by the provider's
                // display name instead.
                try
                {
                    ProfMan.IProvider provider = service.Providers[j];
                    builder.AppendLine(string.Format("Provider {0} ({1})", provider.ResourceType.ToString(), provider.DisplayName));
                    try
                    {
                        // These constants are matched against provider.ResourceType to choose
                        // which properties are dumped.
                        const int MSEMS_PRIVATE_STORE             = 33;
                        const int MSEMS_MAILBOX_PERSONAL_ARCHIVE  = 35;
                        const int MSEMS_MAILBOX_ARCHIVE_STORE     = 36;
                        
                        // Each case writes a fixed set of "LABEL:value" lines. The values come
                        // from GetProviderValue using the tag passed on that line.
                        switch (provider.ResourceType)
                        {
                            case MSEMS_PRIVATE_STORE://33
                                builder.AppendLine(string.Format("PR_DISPLAY_NAME:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_DISPLAY_NAME)));
                                builder.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_INTERNET_CONTENT_ID)));
                                builder.AppendLine(string.Format("PR_PROFILE_SERVER:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_PROFILE_SERVER)));
                                builder.AppendLine(string.Format("PR_PROFILE_DISPLAYNAME_SET:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_PROFILE_DISPLAYNAME_SET)));
                                break;
                            case MSEMS_MAILBOX_PERSONAL_ARCHIVE: //35
                                builder.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_INTERNET_CONTENT_ID)));
                                break;
                            case MSEMS_MAILBOX_ARCHIVE_STORE: //36
                                builder.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_INTERNET_CONTENT_ID)));
                                builder.AppendLine(string.Format("PR_PROFILE_SERVER:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_PROFILE_SERVER)));
                                break;
                            // All resource types other than 33, 35 and 36 land here and get the
                            // longest list of lines.
                            default: //còn lại
                                builder.AppendLine(string.Format("PR_DISPLAY_NAME:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_DISPLAY_NAME)));
                                builder.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_INTERNET_CONTENT_ID)));
                                builder.AppendLine(string.Format("PR_PROFILE_HOME_SERVER:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_PROFILE_HOME_SERVER)));
                                builder.AppendLine(string.Format("PR_PROFILE_UNRESOLVED_NAME:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_PROFILE_UNRESOLVED_NAME)));
                                builder.AppendLine(string.Format("PR_PROFILE_UNRESOLVED_SERVER:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_PROFILE_UNRESOLVED_SERVER)));
                                builder.AppendLine(string.Format("PR_ROH_PROXY_PRINCIPAL_NAME:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_ROH_PROXY_PRINCIPAL_NAME)));
                                builder.AppendLine(string.Format("PR_ROH_PROXY_SERVER:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_INTERNET_MIME_HEADERS)));
                                // authScheme and f are only formatted into the output, and are not
                                // used anywhere else.
                                object authScheme = GetProviderValue(provider, Redemption.MAPITags.PR_ROH_PROXY_AUTH_SCHEME);
                                builder.AppendLine(string.Format("PR_ROH_PROXY_AUTH_SCHEME:{0}", authScheme));
                                object f = GetProviderValue(provider, Redemption.MAPITags.PR_ROH_FLAGS);
                                builder.AppendLine(string.Format("PR_ROH_FLAGS:{0}", f));
                                builder.AppendLine(string.Format("PR_PROFILE_CONFIG_FLAGS:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_INTERNET_CONVERSION_HINTS)));
                                // The two extra lines are written only when the caller passes
                                // true, and only for this default branch.
                                if (serverIsConnectionPoint == true)
                                {
                                    builder.AppendLine(string.Format("PR_PROFILE_AUTH_PACKAGE:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_INTERNET_ADDRESS_CONVERSION)));
                                    builder.AppendLine(string.Format("PR_PROFILE_CONNECT_FLAGS:{0}", GetProviderValue(provider, Redemption.MAPITags.PR_MAX_RECEIVED_HEADERS)));
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure partway through a case keeps the lines already written for
                        // that provider and adds this message after them.
                        builder.AppendLine(string.Format("Exception on provider {0}: {1}", provider.DisplayName, ex.Message));
                    }
                }
                catch (Exception ex)
                {
                    // Here the provider itself could not be fetched or described, so its index is
                    // the only identifier available.
                    builder.AppendLine(string.Format("Exception on provider# {0}: {1}", j, ex.Message));
                }
                // The increment sits outside both try blocks, so a provider that throws still
                // moves the loop forward rather than being retried forever.
                j++;
            }
            return builder.ToString();
        }
    }
}
