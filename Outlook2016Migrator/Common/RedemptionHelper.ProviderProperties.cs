/*
 * Builds a plain-text report of the providers inside one ProfMan profile service, with a few MAPI
 * property values for each provider. The service names are read first. Two address-book services
 * are reported as skipped. Every other service has its providers walked by index. The value list
 * for each provider is chosen by its ResourceType, and each value comes from GetProviderValue.
 * Failures are written into the report as lines rather than thrown, so one bad provider does not
 * stop the listing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Redemption;
using ProfMan;

namespace Common
{
    public partial class RedemptionHelper : IRedemptionHelper
    {
        /// <summary>
        /// Returns one string with one line per entry. serverIsConnectionPoint only matters for
        /// providers that fall into the default branch of the switch below.
        /// </summary>
        private string GetProperyListOnProviders(ProfMan.Service service, bool serverIsConnectionPoint)
        {
            StringBuilder sb = new StringBuilder();

            string displayName = "unidentified service";
            string serName = "unidentified service";

            // Reading either name can throw. In that case "--" is used, so the header line can
            // still be written.
            try { displayName = service.DisplayName; }
            catch (Exception) { displayName = "--"; }
            try { serName = service.ServiceName; }
            catch (Exception) { serName = "--"; }

            // Upper-casing makes the prefix check ignore case. For example, a service named
            // "Outlook Address Book" matches, and the returned report holds only the single skip
            // line.
            if (serName.ToUpper().StartsWith("OUTLOOK ADDRESS BOOK"))
            {
                sb.AppendLine(string.Format("Skip providers for Exchange Service: '{0}' - '{1}'", serName, displayName));
                return sb.ToString();
            }
            if (serName.ToUpper().StartsWith("MOBILE ADDRESS BOOK"))
            {
                sb.AppendLine(string.Format("Skip providers for Exchange Service: '{0}' - '{1}'", serName, displayName));
                return sb.ToString();
            }

            sb.AppendLine(string.Format("List providers for Exchange Service: '{0}' - '{1}'", serName, displayName));
            // The loop runs from 1 through Count inclusive, so Providers is indexed from 1. When
            // Count is 0, the report holds only the header line.
            for (int i = 1; i <= service.Providers.Count; i++)
            {
                // The outer catch handles failures when fetching the provider or formatting its
                // first line, and it logs the index i. The inner catch handles failures while
                // reading values and logs the provider's display name. In both cases the loop
                // moves to the next provider, and lines already appended for the failing provider
                // stay in the report.
                try
                {
                    ProfMan.IProvider p = service.Providers[i];
                    sb.AppendLine(string.Format("Provider {0} ({1})", p.ResourceType.ToString(), p.DisplayName));

                    try
                    {
                        // Type 33 lists four values, 35 lists one and 36 lists two. Any other type
                        // gets the longer list in the default branch.
                        switch (p.ResourceType)
                        {
                            case 33:
                                sb.AppendLine(string.Format("PR_DISPLAY_NAME:{0}", GetProviderValue(p, MAPITags.PR_DISPLAY_NAME)));
                                sb.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(p, MAPITags.PR_INTERNET_CONTENT_ID)));
                                sb.AppendLine(string.Format("PR_PROFILE_SERVER:{0}", GetProviderValue(p, MAPITags.PR_PROFILE_SERVER)));
                                sb.AppendLine(string.Format("PR_PROFILE_DISPLAYNAME_SET:{0}", GetProviderValue(p, MAPITags.PR_PROFILE_DISPLAYNAME_SET)));
                                break;
                            case 35:
                                sb.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(p, MAPITags.PR_INTERNET_CONTENT_ID)));
                                break;
                            case 36:
                                sb.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(p, MAPITags.PR_INTERNET_CONTENT_ID)));
                                sb.AppendLine(string.Format("PR_PROFILE_SERVER:{0}", GetProviderValue(p, MAPITags.PR_PROFILE_SERVER)));
                                break;
                            default:
                                sb.AppendLine(string.Format("PR_DISPLAY_NAME:{0}", GetProviderValue(p, MAPITags.PR_DISPLAY_NAME)));
                                sb.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(p, MAPITags.PR_INTERNET_CONTENT_ID)));
                                sb.AppendLine(string.Format("PR_PROFILE_HOME_SERVER:{0}", GetProviderValue(p, MAPITags.PR_PROFILE_HOME_SERVER)));
                                sb.AppendLine(string.Format("PR_PROFILE_UNRESOLVED_NAME:{0}", GetProviderValue(p, MAPITags.PR_PROFILE_UNRESOLVED_NAME)));
                                sb.AppendLine(string.Format("PR_PROFILE_UNRESOLVED_SERVER:{0}", GetProviderValue(p, MAPITags.PR_PROFILE_UNRESOLVED_SERVER)));
                                sb.AppendLine(string.Format("PR_ROH_PROXY_PRINCIPAL_NAME:{0}", GetProviderValue(p, MAPITags.PR_ROH_PROXY_PRINCIPAL_NAME)));
                                sb.AppendLine(string.Format("PR_ROH_PROXY_SERVER:{0}", GetProviderValue(p, MAPITags.PR_INTERNET_MIME_HEADERS)));

                                object prRohProxyAuthScheme = GetProviderValue(p, MAPITags.PR_ROH_PROXY_AUTH_SCHEME);
                                sb.AppendLine(string.Format("PR_ROH_PROXY_AUTH_SCHEME:{0}", prRohProxyAuthScheme));
                                object prRohFlags = GetProviderValue(p, MAPITags.PR_ROH_FLAGS);
                                sb.AppendLine(string.Format("PR_ROH_FLAGS:{0}", prRohFlags));

                                sb.AppendLine(string.Format("PR_PROFILE_CONFIG_FLAGS:{0}", GetProviderValue(p, MAPITags.PR_INTERNET_CONVERSION_HINTS)));


                                // These two extra lines appear only when the caller passes
                                // serverIsConnectionPoint as true, and only for providers in the
                                // default branch.
                                if (serverIsConnectionPoint)
                                {
                                    sb.AppendLine(string.Format("PR_PROFILE_AUTH_PACKAGE:{0}", GetProviderValue(p, MAPITags.PR_INTERNET_ADDRESS_CONVERSION)));
                                    sb.AppendLine(string.Format("PR_PROFILE_CONNECT_FLAGS:{0}", GetProviderValue(p, MAPITags.PR_MAX_RECEIVED_HEADERS)));
                                }
                                break;
                        }
                    }
                    catch (Exception ex) { sb.AppendLine(string.Format("Exception on provider {0}: {1}", p.DisplayName, ex.Message)); }
                }
                catch (Exception ex) { sb.AppendLine(string.Format("Exception on provider# {0}: {1}", i, ex.Message)); }
            }

            return sb.ToString();
        }
    }
}
