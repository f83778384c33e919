/*
 * Writes a text report of the MAPI profiles in a ProfMan Profiles collection into a
 * caller-supplied StringBuilder, and can check that a named profile exists and that its stored
 * server value matches an expected string. AppendListOfProfiles walks the profiles in order and
 * marks each one with its default state via SafeIsProfileDefault. When settings are requested, it
 * also appends several global profile section properties and one line per service from
 * GetProperyListOnProviders. A failure to read a single value is written into the report and does
 * not stop the listing; only an exception outside those guarded reads ends the listing and reports
 * failure.
 */
using System;
using System.Diagnostics;
using ProfMan;
using BravoTro.MigrationAssistant.Helpers;
using System.Text;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace Common
{
    /// <summary>
    /// Helper methods for working with Mapi and Redemption
    /// </summary>
    public partial class RedemptionHelper : IRedemptionHelper
    {

        /// <summary>
        /// Lists all MAPI profiles for the windows user account and appends selected settings to the caller's StringBuilder 
        /// </summary>
        /// <returns>True if successful, false otherwize.  If false, errors have been appended to stringbuilder</returns>
        public bool AppendListOfProfiles(ProfMan.Profiles profiles, StringBuilder sb, bool includeSettings = false, string profileNameToVerify = null, string serverValueToVerify = null)
        {
            // A null or empty verification string turns the matching check off.
            bool checkName = !string.IsNullOrEmpty(profileNameToVerify);
            bool checkServer = !string.IsNullOrEmpty(serverValueToVerify);

            // Decide that we are successful right up end, if we step into exception, it's a nope.
            // If we aren't checking profileNameToVerify
            // (Success won't even be evaluated until foreach loop because checkName is false)
            bool success = !checkName;
            try
            {
                int count = profiles.Count;
                if (count == 0)
                {
                    sb.AppendLine("There are currently no profiles for this windows user.");
                }
                else
                {
                    sb.AppendLine(string.Format("There are currently {0} Outlook profiles for this windows user", count));

                    // The ProfMan collection is read with indexes 1 through count, so index 0 is
                    // never used.
                    for (int i = 1; i <= count; i++)
                    {
                        ProfMan.Profile profile = profiles[i];
                        string name = profile.Name;
                        // Any profile whose name equals profileNameToVerify exactly
                        // (case-sensitive) makes the name check pass. A later server mismatch on
                        // that profile can still set the result back to false.
                        if (checkName)
                        {
                            if (name == profileNameToVerify)
                            {
                                success = true;
                            }
                        }

                        bool? isDefault = SafeIsProfileDefault(profile);
                        // Maps the three-state default flag: null (the read failed) gives "(?)",
                        // true gives " (default)" with a leading space, and false gives nothing,
                        // so a default profile prints as PROFILE: 'Work' (default).
                        string isDefaultStr = isDefault == null ? "(?)"
                            : isDefault.Value == true ? " (default)"
                            : "";

                        sb.AppendLine(string.Format("PROFILE: '{0}'{1}" , name, isDefaultStr));

                        if (includeSettings)
                        {
                            // This placeholder stays when the server value is not read. Because it
                            // is non-empty, it is still passed to the connection-point test below.
                            string serverVal = "unable to get";

                            // If we're checking if the name is correct, all the more reason to get the server value
                            if (checkServer && name == profileNameToVerify)
                            {
								// The server comparison only runs when settings are included and
								// this profile has the name being verified.
								try
								{
                                    // The "as string" cast yields null when the property holds
                                    // another type. Comparing null with the non-empty expected
                                    // value then counts as a mismatch.
                                    serverVal = profile.GlobalProfSect[0x662A001F] as string; 
								
									// The comparison ignores case, so "Server01" and "server01"
									// match.
									bool isValueCorrect = string.Compare(serverVal, serverValueToVerify, true) == 0;

									if (!isValueCorrect)
									{
										success = false;
									}
								}
								catch (Exception e)
								{
                                    // A failed read leaves success unchanged and writes the
                                    // exception message in place of the value.
                                    serverVal = e.Message;
								}

                                sb.AppendLine("GlobalProfSect INTERNET_CONTENT_ID: " + serverVal);
                             }
              
                            // Each property read has its own try, so one missing property does not
                            // hide the others.
                            try
							{
                                sb.AppendLine(string.Format("PR_PROFILE_USER_SMTP_EMAIL_ADDRESS:{0}", profile.GlobalProfSect[0x6641001F]));
                            }
                            catch (Exception e)
							{
                                sb.AppendLine("can't getGlobalProfSect PR_PROFILE_USER_SMTP_EMAIL_ADDRESS: " + e.Message);
                            }

                            try
							{
                                sb.AppendLine(string.Format("PR_EMSMDB_SECTION_UID:{0}", profile.GlobalProfSect[0x3D150102]));
							}
							catch (Exception e)
							{
                                sb.AppendLine("can't getGlobalProfSect PR_EMSMDB_SECTION_UID: " + e.Message);
                            }

                        
							// These five reads share one handler, so the first one that throws
							// skips the rest of the group.
							try
							{
                                sb.AppendLine(string.Format("PR_DISPLAY_NAME:{0}", profile.GlobalProfSect[0x3001001F]));

                                  sb.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", profile.GlobalProfSect[0x662A001F]));
                                sb.AppendLine(string.Format("PR_PROFILE_CONFIG_FLAGS:{0}", profile.GlobalProfSect[0x66010003]));
                                sb.AppendLine(string.Format("PR_PROFILE_AUTH_PACKAGE:{0}", profile.GlobalProfSect[0x66190003]));
                                sb.AppendLine(string.Format("PR_PROFILE_CONNECT_FLAGS:{0}", profile.GlobalProfSect[0x66040003]));
                                
                            }
                            catch (Exception e)
							{
                                sb.AppendLine("can't get GlobalProfSect properties: " + e.Message);
                            }


                            try
							{
                                var services = profile.Services;
                                if (services == null)
								{
                                    sb.AppendLine("No services collection found" + serverVal);
                                }
                                else if (services.Count == 0)
								{
                                    sb.AppendLine("No services found" + serverVal);
                                }
                                else
								{
                                    bool serverIsConnectionPoint = false;

                                    // The connection-point result is computed once per profile and
                                    // passed to every service's property listing.
                                    if (!string.IsNullOrEmpty(serverVal))
									{
                                        serverIsConnectionPoint = ClientAutodiscover.ServerIsConnectionPoint(serverVal);
                                    }

                                    // Services are also indexed from 1. Each service has its own
                                    // try, so one bad service does not stop the listing of the
                                    // others.
                                    for (int j = 1; j <= profile.Services.Count; j++)
									{
                                        try
										{
                                            var service = profile.Services[j];
                                            sb.AppendLine(GetProperyListOnProviders(service, serverIsConnectionPoint));
                                        }
                                        catch (Exception e)
										{
                                            sb.AppendLine(string.Format("Exception in GetListOfAllProfiles fetching service {0}: {1}", j, e.Message));
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
							{
                                sb.AppendLine("Exception in GetListOfAllProfiles fetching service properties: " + e.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception outside the inner handlers, for example from profiles.Count or a
                // profile's Name, ends the listing. It is logged, the full exception text is
                // appended, and failure is returned.
                ClientAppLogging.Log("Exception Getting List of All ProfMan.Profiles", e, TraceEventType.Error, 7575757);
                sb.AppendLine("ListProfiles Failed with exception: " + e.ToString());
                success = false;
            }

            return success;

        }

        /// <summary>
        /// Reads the profile's Default flag. Any exception is logged and turned into a null result,
        /// so the caller can print "(?)" instead of failing.
        /// </summary>
        private Boolean? SafeIsProfileDefault(ProfMan.Profile profile)
        {
            try
            {
                return profile.Default;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(string.Format("Exception attempting to get default value from profile '{0}'",profile.Name),
                    e, TraceEventType.Error, 7575757);
                return null;
            }
        }

    }
}
