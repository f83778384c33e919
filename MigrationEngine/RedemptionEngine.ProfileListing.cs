/*
 * Writes a readable report of the current Windows user's Outlook MAPI profiles into a
 * caller-supplied StringBuilder, and can check that a named profile exists and holds an expected
 * server value. Each profile gets a header line with its default marker. With settings on, it also
 * gets selected global profile section properties and a per-service listing from
 * GetProperyListOnProviders. Each property read has its own try block, so a failed read adds an
 * error line and the report goes on. The bool result is the verification outcome.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers;
using Common;
using BravoTro.MigrationAssistant.Helpers.Logging;
using ProfMan;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region Outlook MAPI Profiles

        // this function appends the list of profiles, and optionally the profile info to the StringBuilder
        public bool AppendListOfProfiles(Profiles profiles, StringBuilder sb, bool includeSettings = false,
            string profileNameToVerify = null, string serverValueToVerify = null)
        {
            // A profile name turns on the name check. A server value alone turns on the server
            // comparison, but that comparison still runs only for a profile whose name equals
            // profileNameToVerify.
            bool verifyingProfile = !string.IsNullOrEmpty(profileNameToVerify);
            bool verify = !string.IsNullOrEmpty(serverValueToVerify);
            bool verifyPassed = true;
            // When there is a name to find, the result starts false and becomes true only once a
            // profile of that name is listed, so a missing profile fails verification.
            if (verifyingProfile)
            {
                verifyPassed = false;
            }
            try
            {
                int cnt = profiles.Count;
                if (cnt == 0)
                {
                    sb.AppendLine(string.Format("There are currently no profiles for this windows user id {0}.",
                        _clientOperations.CurrentWindowsUserName));
                }
                else
                {
                    sb.AppendLine(string.Format("There are currently {0} Outlook profiles for this windows user id {1}:",
                        cnt, _clientOperations.CurrentWindowsUserName));
                    // The profiles collection is indexed from 1 to Count inclusive, not from 0.
                    for (int i = 1; i <= cnt; i++)
                    {
                        ProfMan.Profile p = profiles[i];

                        string name = p.Name;
                        if (verifyingProfile && name == profileNameToVerify) { verifyPassed = true; }

                        // SafeIsProfileDefault gives null when the default state can't be
                        // determined, which shows as "(?)"; true adds " (default)" and false adds
                        // nothing, e.g. "PROFILE: 'Work' (default)".
                        bool? isDefault = SafeIsProfileDefault(p);
                        string defaultStr = isDefault == null ? "(?)" : (bool)isDefault ? " (default)" : "";
                        sb.AppendLine(string.Format("PROFILE: '{0}'{1}", name, defaultStr));
                        // The server value is compared only inside this block, so with
                        // includeSettings false only the presence of the profile name is verified.
                        if (includeSettings)
                        {
                            string value = "";
                            string serverValue = "unable to get";
                            if (verify && name == profileNameToVerify)
                            {
                                try
                                {
                                    serverValue = p.GlobalProfSect[0x662A001F] as string;
                                    // The comparison ignores case, so a stored "SRV01" matches an
                                    // expected "srv01". A null read, from a value that isn't a
                                    // string, does not match a non-empty expected value, so
                                    // verification fails.
                                    bool matchesOriginalValue = String.Compare(serverValue, serverValueToVerify, true) == 0;
                                    if (!matchesOriginalValue)
                                    {
                                        verifyPassed = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed read stores the exception text as the server value
                                    // but leaves verifyPassed as it was, so a throwing read on its
                                    // own does not fail verification.
                                    serverValue = ex.Message;
                                }
                                value = string.Format("Server='{0}'",
                                serverValue);
                                sb.AppendLine("GlobalProfSect INTERNET_CONTENT_ID: " + serverValue);
                            }

                            try
                            {
                                sb.AppendLine(String.Format("PR_PROFILE_USER_SMTP_EMAIL_ADDRESS:{0}",
                                    p.GlobalProfSect[0x6641001F]));
                            }
                            catch (Exception ex3)
                            {
                                sb.AppendLine("can't getGlobalProfSect PR_PROFILE_USER_SMTP_EMAIL_ADDRESS: " + ex3.Message);
                            }

                            try
                            {
                                sb.AppendLine(String.Format("PR_EMSMDB_SECTION_UID:{0}",
                                    p.GlobalProfSect[0x3D150102]));
                            }
                            catch (Exception ex3)
                            {
                                sb.AppendLine("can't getGlobalProfSect PR_EMSMDB_SECTION_UID: " + ex3.Message);
                            }

                            // These five reads share one try block, so the first failing read
                            // skips the rest and writes a single error line for the whole group.
                            try
                            {
                                sb.AppendLine(String.Format("PR_DISPLAY_NAME:{0}",
                                    p.GlobalProfSect[0x3001001F]));
                                sb.AppendLine(String.Format("PR_INTERNET_CONTENT_ID:{0}",
                                    p.GlobalProfSect[0x662A001F]));
                                sb.AppendLine(String.Format("PR_PROFILE_CONFIG_FLAGS:{0}",
                                    p.GlobalProfSect[0x66010003]));
                                sb.AppendLine(String.Format("PR_PROFILE_AUTH_PACKAGE:{0}",
                                    p.GlobalProfSect[0x66190003]));
                                sb.AppendLine(String.Format("PR_PROFILE_CONNECT_FLAGS:{0}",
                                    p.GlobalProfSect[0x66040003]));
                            }
                            catch (Exception ex3)
                            {
                                sb.AppendLine("can't get GlobalProfSect properties: " + ex3.Message);
                            }

                            try
                            {
                                Services servs = p.Services;
                                if (servs == null) 
                                {
                                    sb.AppendLine("No services collection found" + serverValue);
                                }
                                else if (servs.Count == 0)
                                {
                                    sb.AppendLine("No services found" + serverValue);
                                }
                                else
                                {
                                    // The connection-point check gets whatever serverValue holds
                                    // here: the read value, an exception message, or the initial
                                    // "unable to get" text for profiles not being verified. Only a
                                    // null or empty value skips the check and leaves it false.
                                    bool isConnectionPoint = false;
                                    if (!string.IsNullOrEmpty(serverValue)) 
                                    { isConnectionPoint = ClientAutodiscover.ServerIsConnectionPoint(serverValue); }
                                    // Each service is fetched in its own try block, so a failing
                                    // service adds an error line and the loop moves to the next
                                    // index, again counting from 1.
                                    for (int j = 1; j <= p.Services.Count; j++)
                                    {
                                        try
                                        {
                                            Service serv = p.Services[j];
                                            sb.AppendLine(GetProperyListOnProviders(serv, isConnectionPoint));
                                        }
                                        catch (Exception exS)
                                        {
                                            sb.AppendLine(String.Format("Exception in GetListOfAllProfiles fetching service {0}: {1}", j, exS.Message));
                                        }
                                    }
                                }
                            }
                            catch (Exception exS)
                            {
                                sb.AppendLine("Exception in GetListOfAllProfiles fetching service properties: " + exS.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception the inner blocks don't catch, such as one from reading Count,
                // lands here. It is logged as an error, written out in full and fails
                // verification.
                ClientAppLogging.Log("Exception Getting List of All ProfMan.Profiles", ex, TraceEventType.Error, 7575757);
                sb.AppendLine("ListProfiles Failed with exception: " + ex.ToString());
                verifyPassed = false;
            }
            // True means either no profile name was asked for, or the named profile was found and,
            // if its settings were read, its server value matched.
            return verifyPassed;
        }
        #endregion
    }
}
