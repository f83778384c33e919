/*
 * Configures an Exchange (MSEMS) message service on a ProfMan profile so it can connect to Office
 * 365, and looks up a profile by name so it can be repaired. Both configure methods follow the
 * same path. They find the first MSEMS service or add one, then walk its providers by 1-based
 * index and write settings into each provider's section according to its resource type. Finally
 * they call Configure with no UI and a property bag. The pre-2016 variant writes server, proxy,
 * authentication and connection settings. The 2016 variant sets only the address and a cache-mode
 * value. After Configure, both read the static flags _bAutomationEnteredPassword and
 * _bAutomationCancelled, and unless repairing they report progress at 0.4 and then 0.65.
 */
using Newtonsoft.Json;
using ProfMan;
using Redemption;
using static Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;

namespace MigrationEngine
{
    using Redemption;
    using System.Runtime.CompilerServices;
    using BravoTro.MigrationAssistant.Common;

    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns only after a Configure call succeeds and throws otherwise. repairMode swaps both
        /// progress reports for a log line and changes nothing else. serverIsConnectionPoint adds
        /// three fixed values to the global section and to the primary provider. cacheModeOn only
        /// chooses the bag's cache value.
        /// </summary>
        private void ConfigurePre2016Profile(ProfMan.Profile targetProfile, string profileName, string userName, string emailAddress, string server, string proxy, string certPrinName, bool serverIsConnectionPoint, bool cacheModeOn, bool repairMode = false)
        {
            // The same repairMode switch later suppresses the 0.65 progress report, so a repair
            // never moves the migration progress bar.
            if (repairMode)
            {
                ClientAppLogging.Log(string.Format("Repairing profile '{0}'", profileName), System.Diagnostics.TraceEventType.Verbose);
            }
            else
            {
                UpdateProgress(string.Format("Preparing to configure profile for Office 365 named \"{0}\"", profileName),
                    0.4, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }

            ((IProfSect)targetProfile.GlobalProfSect)[0x3001001F] = userName;
            // The same three tag/value pairs are written again on the primary provider in case 0
            // when this flag is set, so both sections end up with matching values.
            if (serverIsConnectionPoint)
            {
                ((IProfSect)targetProfile.GlobalProfSect)[0x66190003] = -2147422207L;
                ((IProfSect)targetProfile.GlobalProfSect)[0x66010003] = 6532L;
                ((IProfSect)targetProfile.GlobalProfSect)[0x66040003] = 2L;
            }

            //Log the count of services

            Service exchangeService = null;


            // The count is logged before the search so the log shows what a fresh profile already
            // contained.
            ClientAppLogging.Log(string.Format("New Profile has {0} services at creation",
                    targetProfile.Services.Count), System.Diagnostics.TraceEventType.Verbose);
            // The service search below clears exchangeService for every service that is not
            // MSEMS, so the Add below runs whenever no MSEMS service was found.
            if (targetProfile.Services.Count > 0)
            {
                Services services = targetProfile.Services;
                // The Services collection is indexed from 1 to Count inclusive. If several MSEMS
                // services exist, the break keeps the first one.
                for (int i1 = 1; i1 <= services.Count; i1++)
                {
                    try
                    {
                        exchangeService = services[i1];
                        if (exchangeService.ServiceName == "MSEMS")
                        {
                            ClientAppLogging.Log(string.Format("Default Exchange Service found on new profile: '{0}' = '{1}'",
                                    exchangeService.ServiceName, exchangeService.DisplayName), System.Diagnostics.TraceEventType.Verbose);

                            break;
                        }
                        else
                        {
                            ClientAppLogging.Log(string.Format("Other Service found on new profile: '{0}' = '{1}'",
                                    exchangeService.ServiceName, exchangeService.DisplayName), System.Diagnostics.TraceEventType.Verbose);
                            exchangeService = null;
                        }

                    }
                    catch (Exception exInner)
                    {
                        // A service that throws on access is treated like a non-MSEMS one, and the
                        // search moves on to the next index.
                        ClientAppLogging.Log(string.Format("Exception attempting to find service {0}", i1), exInner, TraceEventType.Error, 7575757);
                        exchangeService = null;
                    }
                }
            }
            // Reached as null when no Exchange service was found, such as on a freshly created
            // profile.
            if (exchangeService == null)
            {
                ClientAppLogging.Log("Add Exchange Service to profile", System.Diagnostics.TraceEventType.Verbose);
                // The added service becomes the one configured below, with emailAddress passed as
                // its second argument.
                exchangeService = targetProfile.Services.Add("MSEMS", emailAddress, false, 0);
            }

            // The property bag is created from its COM class. It collects the settings passed
            // to Configure below.
            PropertyBag pb = (PropertyBag)Activator.CreateInstance(typeof(PropertyBag));

            // server is added under three tags and emailAddress under two. The primary provider in
            // case 0 receives the same values directly on its section.
            pb.Add(0x662A001F, server);
            pb.Add(0x3001001F, emailAddress);
            pb.Add(0x6602001F, server);
            pb.Add(0x6607001F, emailAddress);
            pb.Add(0x6608001F, server);
            // The bag gets the fixed 47 under this tag, whereas the primary provider receives the
            // sum of three ROHFLAGS constants under it.
            pb.Add(0x66230003, 47);
            pb.Add(0x66270003, RedemptionPropertyTags.ROHAUTH_BASIC);
            pb.Add(0x6625001F, certPrinName);
            pb.Add(0x6622001F, proxy);
            // Only the bag depends on cacheModeOn. The primary provider's cache value is chosen by
            // serverIsConnectionPoint instead.
            if (cacheModeOn)
            {
                pb.Add(0x66010003, RedemptionPropertyTags.CONFIG_OST_CACHE_PRIVATE); //cache mode on
                // string.Format with an empty argument array and no placeholders returns the text
                // unchanged.
                ClientAppLogging.Log(string.Format("Set cache mode on", Array.Empty<string>()), TraceEventType.Verbose);
            }
            else
            {
                pb.Add(0x66010003, 0); //cache mode off
                ClientAppLogging.Log(string.Format("Do not set cache mode on", Array.Empty<string>()), TraceEventType.Verbose);
            }
            // This value is written whatever the flags are.
            pb.Add(0x66060003, 0x4100); //16640d

            (exchangeService.ProfSect as IProfSect)[0x662A001F] = server;

            // The count is read once. Provider deletion happens only after this loop, so the
            // positions visited here stay stable.
            int providerCount = exchangeService.Providers.Count;
            ClientAppLogging.Log(string.Format("Define ({0} providers for Exchange Service for profile",
                    providerCount), System.Diagnostics.TraceEventType.Verbose);
            // okDisplayed collects the resource types of providers that are kept, for example "33,
            // 35, 0, " for a store, an address book and a primary provider. It is only logged.
            string okDisplayed = "";
            // Holds 1-based provider positions, added in ascending order because j only increases.
            List<int> providersToSkip = new List<int>();
            for (int j = 1; j <= providerCount; j++)
            {

                try
                {
                    IProvider provider = exchangeService.Providers[j];

                    string providerDisplayName = provider.DisplayName;
                    // The fallback name starts with "Default-", so it can never match the "PRIVATE
                    // FOLDERS" or "PUBLIC FOLDERS" prefix tests below.
                    if (String.IsNullOrEmpty(providerDisplayName))
                    {
                        providerDisplayName = "Default-" + provider.ServiceName;
                    }
                    ClientAppLogging.Log(string.Format("Provider# {0} '{1}' ResourceType:'{2}' ServiceName:'{3}'",
                        j, providerDisplayName, provider.ResourceType.ToString(),
                        provider.ServiceName),
                        System.Diagnostics.TraceEventType.Verbose);
                    // The value is null when GetProviderValue returns something that is not an
                    // int. The lifted & and > operators then yield false, so the flag tests below
                    // are skipped for that provider.
                    int? resourceFlags = GetProviderValue(provider, MAPITags.PR_RESOURCE_FLAGS)as int?;
                    // Any resource type not listed, including 40, falls to the skip branch.
                    switch (provider.ResourceType)
                    {
                        case 33: //Private Exchange Store
                            int? openFlags = GetProviderValue(provider, MAPITags.PR_PROFILE_OPEN_FLAGS) as int?;
                            int? providerType = GetProviderValue(provider, MAPITags.PR_PROFILE_TYPE) as int?;
                            ClientAppLogging.Log(string.Format("MSEMS Store: '{0}' - '{1}' OpenFlags '{2}' ProfileType '{3}' ResourceFlags '{4}'",
                        provider.ServiceName, providerDisplayName, openFlags, providerType, resourceFlags),
                        System.Diagnostics.TraceEventType.Verbose);
                            // ToUpper makes the prefix test case-insensitive. The name test runs
                            // before the default-store flag test, so a store named "Private
                            // Folders…" is renamed with " - " plus the email appended, even if it
                            // also carries the default flag.
                            if (providerDisplayName.ToUpper().StartsWith("PRIVATE FOLDERS"))
                            {
                                okDisplayed = okDisplayed + provider.ResourceType.ToString() + ", ";
                                (provider.ProfSect as IProfSect)[0x3001001F] = providerDisplayName + " - " + emailAddress;
                            }
                            else if (((resourceFlags) &
                                 (RedemptionPropertyTags.STATUS_DEFAULT_STORE))
                                 > 0)
                            {
                                okDisplayed = okDisplayed + provider.ResourceType.ToString() + ", ";
                                (provider.ProfSect as IProfSect)[0x3001001F] = "Private Folders for " + emailAddress;
                            }
                            else if (profileName.Contains("_testSkipProviders_")) //test skipping providers
                            {
                                // The skipped position is still logged, so a later deletion can be
                                // matched to this line.
                                ClientAppLogging.Log(string.Format("Skip provider# {0} '{1}'",
                                    j, providerDisplayName),
                                    System.Diagnostics.TraceEventType.Verbose);
                                providersToSkip.Add(j);
                            }
                            else if (providerDisplayName.ToUpper().StartsWith("PUBLIC FOLDERS"))
                            {
                                okDisplayed = okDisplayed + provider.ResourceType.ToString() + ", ";
                            }
                            else if (((resourceFlags) &
                                 (RedemptionPropertyTags.STATUS_NO_DEFAULT_STORE))
                                 > 0)
                            {
                                okDisplayed = okDisplayed + provider.ResourceType.ToString() + ", ";
                            }
                            else
                            {
                                okDisplayed = okDisplayed + provider.ResourceType.ToString() + ", ";
                            }
                            (provider.ProfSect as IProfSect)[0x660C001F] = server;
                            (provider.ProfSect as IProfSect)[0x66880003] = 0x1;
                            break;
                        // The address book gets server under the same tag used for the bag's first
                        // entry.
                        case 35: //Address Book
                            okDisplayed = okDisplayed + provider.ResourceType.ToString() + ", ";
                            (provider.ProfSect as IProfSect)[0x662A001F] = server;
                            break;
                        case 36: //Mail Provider to Outlook Data File
                            okDisplayed = okDisplayed + provider.ResourceType.ToString() + ", ";
                            (provider.ProfSect as IProfSect)[0x660C001F] = server;
                            break;
                        // The primary provider gets the bag's values written directly into its own
                        // section, so they are present whatever Configure does with the bag.
                        case 0: //Use for Primary
                            ClientAppLogging.Log(string.Format("MSEMS Store: '{0}' ResourceType:'{1}' ResourceFlags '{2}'",
                        providerDisplayName, provider.ResourceType, resourceFlags),
                        System.Diagnostics.TraceEventType.Verbose);
                            okDisplayed = okDisplayed + provider.ResourceType.ToString() + ", ";

                            (provider.ProfSect as IProfSect)[0x3001001F] = emailAddress;
                            (provider.ProfSect as IProfSect)[0x662A001F] = server;
                            (provider.ProfSect as IProfSect)[0x6602001F] = server;
                            (provider.ProfSect as IProfSect)[0x6607001F] = emailAddress;
                            (provider.ProfSect as IProfSect)[0x6608001F] = server;
                            (provider.ProfSect as IProfSect)[0x6625001F] = certPrinName;
                            (provider.ProfSect as IProfSect)[0x6622001F] = proxy;
                            (provider.ProfSect as IProfSect)[0x66270003] = RedemptionPropertyTags.ROHAUTH_BASIC;

                            (provider.ProfSect as IProfSect)[0x66230003] = (RedemptionPropertyTags.ROHFLAGS_USE_ROH + RedemptionPropertyTags.ROHFLAGS_SSL_ONLY + RedemptionPropertyTags.ROHFLAGS_MUTUAL_AUTH);
                             // When the server is not a connection point, the primary provider
                             // gets CONFIG_OST_CACHE_PRIVATE whatever cacheModeOn is.
                             if (serverIsConnectionPoint)
                            {
                                (provider.ProfSect as IProfSect)[0x66190003] = -2147422207L;
                                (provider.ProfSect as IProfSect)[0x66010003] = 6532L;
                                (provider.ProfSect as IProfSect)[0x66040003] = 2L;
                            }
                            else
                            {
                                (provider.ProfSect as IProfSect)[0x66010003] = RedemptionPropertyTags.CONFIG_OST_CACHE_PRIVATE;
                            }
                            break;

                        case 40: //Microsoft Exchange Client Extensions
                        // Type 40 and every unlisted type are recorded for skipping and get no
                        // properties written.
                        default:
                            ClientAppLogging.Log(string.Format("Skip provider# {0} '{1}'",
                                    j, providerDisplayName),
                                    System.Diagnostics.TraceEventType.Verbose);
                            providersToSkip.Add(j);
                            break;
                    }
                }
                catch (Exception exInner)
                {
                    // A failing provider is only logged. It is neither listed in okDisplayed nor
                    // marked for skipping, and the loop goes on.
                    ClientAppLogging.Log(string.Format("Exception on provider# {0}", j), exInner, TraceEventType.Error, 757575);
                }

            }

            //Log the count of Providers
            try
            {
                ClientAppLogging.Log(string.Format("Found {0} unneeded providers", providersToSkip.Count),
                        System.Diagnostics.TraceEventType.Verbose);
                // Skipped providers are deleted only in profiles whose name contains this marker.
                // Otherwise the skip list is only counted in the log.
                if (profileName.Contains("_testDeleteUnneededProviders_")) //test deleting unneeded providers
                {
                    while (providersToSkip.Count > 0)
                    {
                        // Entries are taken from the end of the ascending list, so the highest
                        // position is deleted first. If a deletion renumbers the providers after
                        // it, the lower positions still pending are unaffected. For skip list [2,
                        // 4], provider 4 goes first, then provider 2.
                        int indxToSkip = providersToSkip.Count - 1;
                        int providerNumToDelete = providersToSkip[indxToSkip];
                        Provider providerToDelete = exchangeService.Providers[providerNumToDelete];
                        ClientAppLogging.Log(string.Format("Delete unneeded Provider# {0} '{1}' ResourceType:'{2}' ServiceName:'{3}'",
                            providerNumToDelete, providerToDelete.DisplayName, providerToDelete.ResourceType.ToString(),
                            providerToDelete.ServiceName),
                            System.Diagnostics.TraceEventType.Verbose);
                        exchangeService.Providers.Delete(providerNumToDelete);
                        // Removing the last entry shrinks the list, which ends the while loop once
                        // every recorded position has been deleted.
                        providersToSkip.RemoveAt(indxToSkip);
                    }

                }
            }
            catch (Exception exInner)
            {
                // The first failure stops the remaining deletions, but configuration still goes
                // ahead with the providers left in place.
                ClientAppLogging.Log(string.Format("Exception deleting unneeded providers"), exInner, TraceEventType.Error, 7575757);
            }
            ClientAppLogging.Log(string.Format("Ready to configure providers: {0}",
                        okDisplayed), System.Diagnostics.TraceEventType.Verbose);
            if (!repairMode)
            {
                // Progress advances to 0.65 just before Configure, where the credential automation
                // comes into play.
                UpdateProgress(Resources.UpdateProgress_Configuring_newly_created_profile_The_program_will_enter_your_Office_365_credentials_so_you_dont_have_to,
                        0.65, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }
            bool successfulConfigure = false;
            bool bAbortTry = false;
            int tryCount = 0;
            // With a maximum of 1, the loop runs exactly once. Each retry branch below requires
            // tryCount < tryCountMax, which is false after the first try, so a failed first
            // attempt always reaches a throw.
            int tryCountMax = 1;
            // The loop ends on success, on bAbortTry, or when tryCount reaches tryCountMax.
            while (!successfulConfigure && !bAbortTry && tryCount < tryCountMax)
            {
                tryCount++;
                ClientAppLogging.Log(string.Format(
                    "Configure the Office 365 profile {0} for {1} ({2}). Try #{3}", profileName, userName, emailAddress, tryCount), System.Diagnostics.TraceEventType.Information);
                // A new stopwatch for each try, so the reported time covers only the latest
                // attempt.
                System.Diagnostics.Stopwatch sw1 = new System.Diagnostics.Stopwatch();
                sw1.Start();
                try
                {

                    // uiNever asks the service to show no dialog. The bag supplies the settings
                    // gathered above.
                    exchangeService.Configure(ServiceConfigureUIEnum.uiNever, 0, pb);
                    sw1.Stop();
                    // For example, with the flag unset and 1234 ms elapsed, the log ends "in
                    // '1234' ms. Password was not entered."
                    string admonPasswordWasNotEntered = RedemptionEngine._bAutomationEnteredPassword ? "" : " not";
                    ClientAppLogging.Log(string.Format(
                        "Successfully configured the Office 365 profile {0} for {1} ({2}) {3}{4:0.}{5} {6}{7} entered.",
                        profileName, userName, emailAddress, "in '", sw1.ElapsedMilliseconds, "' ms.", "Password was", admonPasswordWasNotEntered),
                        System.Diagnostics.TraceEventType.Verbose);
                    successfulConfigure = true;
                }
                catch (Exception exInner)
                {
                    // With an inner exception, both the outer and inner messages are searched for
                    // MAPI_E_NETWORK_ERROR, and "timeout" is not checked on this branch.
                    if (exInner.InnerException != null)
                    {
                        ClientAppLogging.Log(string.Format(
                        "Error while configuring the Office 365 profile {0} for {1} ({2}). Inner Exception: {3}. Immediate Try #{4}",
                        profileName, userName, emailAddress, exInner.Message, tryCount), exInner.InnerException, TraceEventType.Error, 2000472);
                        if (exInner.Message.ToUpper().Contains("MAPI_E_NETWORK_ERROR")
                            || exInner.InnerException.Message.ToUpper().Contains("MAPI_E_NETWORK_ERROR"))
                        {
                            // Cancellation takes precedence over retrying and raises its own
                            // exception, which carries the caught one as inner.
                            if (_bAutomationCancelled)
                            {
                                //User cancelled entering password so stop the profile creation attempt
                                throw new Exception("Profile configuration was cancelled, resulting in inner MAPI_E_NETWORK_ERROR", exInner);
                            }
                            else if (tryCount < tryCountMax)
                            {
                                // The wait grows with the attempt number: 1000 ms after try 1,
                                // 2000 ms after try 2. The continue skips the final throw below.
                                Thread.Sleep(1000 * tryCount); //pause a bit before trying again
                                continue;
                            }
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format(
                        "Error while configuring the Office 365 profile {0} for {1} ({2}). Immediate Try #{3}",
                        profileName, userName, emailAddress, tryCount), exInner, TraceEventType.Error, 2000473);
                        // Without an inner exception, a message containing "timeout" in any letter
                        // case also counts as retryable.
                        if (exInner.Message.ToUpper().Contains("MAPI_E_NETWORK_ERROR")
                            || exInner.Message.ToLower().Contains("timeout"))
                        {
                            if (_bAutomationCancelled)
                            {
                                //User cancelled entering password so stop the profile creation attempt
                                throw new Exception("Profile configuration was cancelled, resulting in MAPI_E_NETWORK_ERROR", exInner);
                            }
                            else if (tryCount < tryCountMax)
                            {
                                Thread.Sleep(1000 * tryCount); //pause a bit before trying again
                                continue;
                            }
                        }
                    }
                    // Every error that is not retried ends here, wrapped with the elapsed time and
                    // whether the automation entered the password, for example "…exceptions in
                    // '5230' ms. Password was not entered."
                    sw1.Stop();
                    string admonPasswordWasNotEntered = RedemptionEngine._bAutomationEnteredPassword ? "" : " not";
                    throw new Exception(string.Format(
                        "Could not configure profile due to exceptions {0}{1:0.}{2} {3}{4} entered.",
                       "in '", sw1.ElapsedMilliseconds, "' ms.", "Password was", admonPasswordWasNotEntered), exInner);
                }
            }
        }

        /// <summary>
        /// Needs no certificate principal name, writes far fewer properties than the pre-2016 path
        /// and has no retry loop: a failed Configure always throws. Service lookup and provider
        /// handling otherwise follow the same steps as ConfigurePre2016Profile.
        /// </summary>
        private void Configure2016Profile(ProfMan.Profile targetProfile, string profileName, string userName, string emailAddress, string server, string proxy, bool serverIsConnectionPoint, bool cacheModeOn, bool repairMode = false)
        {
            // Starts at 2436 for cached mode and becomes 4 when cacheModeOn is false. The same
            // long value goes to the bag and to the primary provider.
            long cacheMode = 2436L; // Setting for cached mode
            if (cacheModeOn)
            { 
                ClientAppLogging.Log(string.Format("Set cache mode on", Array.Empty<string>()), TraceEventType.Verbose);
            }
            else
            {
                cacheMode = 4; // Cached Off
                ClientAppLogging.Log(string.Format("Set no cache mode", Array.Empty<string>()), TraceEventType.Verbose);
            }
            if (repairMode)
            {
                ClientAppLogging.Log(string.Format("Repairing profile '{0}'", profileName), TraceEventType.Verbose);
            }
            else
            {
                UpdateProgress($"Preparing to configure profile for Office 365 named \"{profileName}\"",
                    0.4, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }

            Service exchangeService = null;

            //Log the count of services
            ClientAppLogging.Log(string.Format("New Profile has {0} services at creation",
                    targetProfile.Services.Count), System.Diagnostics.TraceEventType.Verbose);
            // Same search as the pre-2016 path: the first MSEMS service wins, and anything else,
            // including a service that throws, leaves exchangeService null.
            if (targetProfile.Services.Count > 0)
            {
                Services services = targetProfile.Services;
                for (int i1 = 1; i1 <= services.Count; i1++)
                {
                    try
                    {
                        exchangeService = services[i1];
                        if (exchangeService.ServiceName == "MSEMS")
                        {
                            ClientAppLogging.Log(string.Format("Default Exchange Service found on new profile: '{0}' = '{1}'",
                                    exchangeService.ServiceName, exchangeService.DisplayName), System.Diagnostics.TraceEventType.Verbose);

                            break;
                        }
                        else
                        {
                            ClientAppLogging.Log($"Other Service found on new profile: '{exchangeService.ServiceName}' = '{exchangeService.DisplayName}'", System.Diagnostics.TraceEventType.Verbose);
                            exchangeService = null;
                        }

                    }
                    catch (Exception exInner)
                    {
                        ClientAppLogging.Log(string.Format("Exception attempting to find service {0}", i1), exInner, TraceEventType.Error, 7575757);
                        exchangeService = null;
                    }
                }
            }
            if (exchangeService == null)
            {
                ClientAppLogging.Log("Add Exchange Service to profile", System.Diagnostics.TraceEventType.Verbose);
                // The added service is the one configured below.
                exchangeService = targetProfile.Services.Add("MSEMS", emailAddress, false, 0);
            }

            // Only two entries go into this bag: emailAddress and the cache-mode value.
            PropertyBag pb = (PropertyBag)Activator.CreateInstance(typeof(PropertyBag));


            pb.Add(0x3001001F, emailAddress);
            pb.Add(0x66010003, cacheMode); 
               
            int providerCount = exchangeService.Providers.Count;
            ClientAppLogging.Log(string.Format("Define ({0} providers for Exchange Service for profile",
                    providerCount), System.Diagnostics.TraceEventType.Verbose);
            string okDisplayed = "";
            List<int> providersToSkip = new List<int>();
            // Provider positions run from 1 to the count read above.
            for (int j = 1; j <= providerCount; j++)
            {

                try
                {
                    IProvider provider = exchangeService.Providers[j];

                    
                    string providerDisplayName = provider.DisplayName;
                    if (String.IsNullOrEmpty(providerDisplayName))
                    {
                        providerDisplayName = $"Default-{provider.ServiceName}";
                    }
                    ClientAppLogging.Log($"Provider# {j} '{providerDisplayName}' ResourceType:'{provider.ResourceType.ToString()}' ServiceName:'{provider.ServiceName}'",
                        System.Diagnostics.TraceEventType.Verbose);

                    int? resourceFlags = GetProviderValue(provider, MAPITags.PR_RESOURCE_FLAGS) as int?;
                    // Store providers are left untouched here and are not listed in okDisplayed.
                    switch (provider.ResourceType)
                    {
                        // Private Exchange Store
                        case 33: 
                            break;
                        // Address Book
                        case 35:
                            okDisplayed = $"{okDisplayed}{provider.ResourceType.ToString()}, ";
                            break;
                        case 36: //Mail Provider to Outlook Data File
                            okDisplayed = $"{okDisplayed}{provider.ResourceType.ToString()}, ";
                            break;
                        // The primary provider gets emailAddress under two tags and the same
                        // cacheMode as the bag.
                        case 0: //Use for Primary
                            ClientAppLogging.Log($"MSEMS Store: '{providerDisplayName}' ResourceType:'{provider.ResourceType}' ResourceFlags '{resourceFlags}'",
                        System.Diagnostics.TraceEventType.Verbose);
                            okDisplayed = $"{okDisplayed}{provider.ResourceType.ToString()}, ";

                            (provider.ProfSect as IProfSect)[0x3001001F] = emailAddress;
                            (provider.ProfSect as IProfSect)[0x6641001F] = emailAddress;
                            (provider.ProfSect as IProfSect)[0x66010003] = cacheMode;
                            break;
                        // Microsoft Exchange Client Extensions
                        case 40: 
                        // Type 40 and any unlisted type are recorded as skipped, and nothing is
                        // written to them.
                        default:
                            ClientAppLogging.Log($"Skip provider# {j} '{providerDisplayName}'", System.Diagnostics.TraceEventType.Verbose);
                            providersToSkip.Add(j);
                            break;
                    }

                }
                catch (Exception exInner)
                {
                    // A failing provider is logged and the loop continues with the next position.
                    ClientAppLogging.Log($"Exception on provider# {j}", exInner, TraceEventType.Error, 757575);
                }

            }

            if (!repairMode)
            {
                UpdateProgress(Resources.UpdateProgress_Configuring_newly_created_profile_The_program_will_enter_your_Office_365_credentials_so_you_dont_have_to,
                        0.65, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }
            // Only one attempt is made here.
            ClientAppLogging.Log($"Configure the Office 365 profile {profileName} for {userName} ({emailAddress}).", System.Diagnostics.TraceEventType.Information);
            System.Diagnostics.Stopwatch sw1 = new System.Diagnostics.Stopwatch();
            sw1.Start();
            try
            {
                exchangeService.Configure(ServiceConfigureUIEnum.uiNever, 0, pb);
                ClientAppLogging.Log($"Successfully configured the Office 365 profile {profileName} for {userName} ({emailAddress}).", System.Diagnostics.TraceEventType.Information);
                sw1.Stop();
                // Reads the same static flag as the pre-2016 path to say whether the automation
                // entered the password.
                string admonPasswordWasNotEntered = RedemptionEngine._bAutomationEnteredPassword ? "" : " not";
                ClientAppLogging.Log($"Successfully configured the Office 365 profile {profileName} for {userName} ({emailAddress}) {"in '"}{sw1.ElapsedMilliseconds}{"' ms."} {"Password was"}{admonPasswordWasNotEntered} entered.",
                    System.Diagnostics.TraceEventType.Verbose);
            }
            catch (Exception exInner)
            {
                ClientAppLogging.Log($"Error while configuring the Office 365 profile {profileName} for {userName} ({emailAddress}).",
                    exInner, TraceEventType.Error, 2000473);
                // A network-error or timeout message changes the outcome only when the automation
                // was cancelled. Every other failure falls through to the generic throw below.
                if (exInner.Message.ToUpper().Contains("MAPI_E_NETWORK_ERROR") || exInner.Message.ToLower().Contains("timeout"))
                {
                    if (_bAutomationCancelled)
                    {
                        //User cancelled entering password so stop the profile creation attempt
                        throw new Exception("Profile configuration was cancelled, resulting in MAPI_E_NETWORK_ERROR", exInner);
                    }
                }
                sw1.Stop();
                string admonPasswordWasNotEntered = RedemptionEngine._bAutomationEnteredPassword ? "" : " not";
                // Produces the same message shape as the pre-2016 path, with the original
                // exception as inner.
                throw new Exception($"Could not configure profile due to exceptions {"in '" }{ sw1.ElapsedMilliseconds }{ "' ms." } { "Password was"}{ admonPasswordWasNotEntered} entered.",
                    exInner);
                
            }

        }

        /// <summary>
        /// Returns false with a reason when the profile list cannot be read, when no profile has
        /// the given name, or when anything throws. Otherwise it returns RepairProfile's result and
        /// reason, passing all credentials and flags through unchanged.
        /// </summary>
        public bool RepairProfileByName(string repairingProfileName, string userName, string destpw, string emailAddress, string server, string proxy, string certPrinName, bool serverIsConnectionPoint, bool cacheModeOn, out string reason, bool automationIsAlreadyStarted = false, bool reopenOutlook = true)
        {
            try
            {
                ClientAppLogging.Log(string.Format("Find the profile for Office 365 named '{0}'", repairingProfileName), System.Diagnostics.TraceEventType.Verbose);

                Profiles profManProfiles = GetProfManProfiles();
                // A null profile list ends the repair before any lookup is attempted.
                if (profManProfiles == null)
                {
                    reason = "Failure to repair profile due to failure to get profiles";
                    return false;
                }
                // Whatever reason FindProfileByName sets is replaced below when it returns null,
                // and by RepairProfile when a profile is found.
                Profile targetProfile = FindProfileByName(profManProfiles, repairingProfileName, out reason);
                if (targetProfile == null)
                {
                    reason = string.Format("Did not find profile '{0}' to be repaired.", repairingProfileName);
                    ClientAppLogging.Log(reason, TraceEventType.Error, 7878787);
                    return false;
                }
                return RepairProfile(targetProfile, repairingProfileName,
                        userName, destpw, emailAddress, server, proxy, certPrinName, serverIsConnectionPoint, cacheModeOn, out reason, automationIsAlreadyStarted, reopenOutlook);
            }
            catch (Exception exMajor)
            {
                ClientAppLogging.Log(string.Format(
                    "Error preparing to repair the Office 365 profile {0} for {1} ({2}).", repairingProfileName, userName, emailAddress), exMajor, TraceEventType.Error, 2000441);
                // exMajor.ToString() already includes any inner exception. When one is present,
                // the same full text is appended a second time.
                reason = "Failure to repair profile due to exception: " + exMajor.ToString();
                if (exMajor.InnerException != null)
                {
                    reason = reason + exMajor.ToString();
                }
                return false;
            }
        }
    }
}
