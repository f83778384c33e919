/*
 * Runs the helper-process side of a named-pipe exchange. A lazily created pipe server receives
 * serialized action messages. Each message is dispatched by its action name to a lazily created
 * RedemptionEngine call, and the outcome is packed into a HelperActionResultData and sent back to
 * the client over the same pipe. Engine progress, milestones, completion and errors are pushed to
 * the client through the Send methods, which serialize their argument objects to Base64 and use a
 * distinct message type each. The pipe and engine are per-instance fields, so every caller sharing
 * one instance shares one pipe server and one engine.
 */
namespace MAPIHelper
{
	using AsyncPipes;
	using GALLANIX.Common.Types;
	using GALLANIX.RALDEZO.Common;
	using MigrationEngine;
	using MigrationEngine.Arguments;
	using BravoTro.MigrationAssistant.ClientFramework;
	using BravoTro.MigrationAssistant.Common;
	using BravoTro.MigrationAssistant.Common.Constants;
	using BravoTro.MigrationAssistant.Helpers;
	using BravoTro.MigrationAssistant.Helpers.Automation;
	using BravoTro.MigrationAssistant.Helpers.Logging;
	using BravoTro.MigrationAssistant.Helpers.Storage;
	using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
	using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
	using BravoTro.MigrationAssistant.WebServiceObjects;
	using System;
	using System.Diagnostics;

	/// <summary>
	/// The dependencies given to the constructor are held until the engine is first requested, when
	/// they are passed on to it.
	/// </summary>
	public class MAPIHelperActions : IMAPIHelperActions
	{
		public MAPIHelperActions(
			IClientOperations clientOperations,
			IAutomationHelper automationHelper,
			ISharedOperations sharedOperations,
			IDialogSearchHelper dialogSearchHelper)
		{
			_clientOperations = clientOperations;
			_automationHelper = automationHelper;
			_sharedOperations = sharedOperations;
			_dialogSearchHelper = dialogSearchHelper;
		}

		/// <summary>
		/// Built on first read from the four constructor dependencies and the application culture,
		/// and later reads return that same engine. Both the message dispatch below and
		/// MAPIHelperControl's event subscriptions go through this property.
		/// </summary>
		public RedemptionEngine MigrationEngine
		{
			get
			{
				if (_migrationEngine == null)
				{
					_migrationEngine = new RedemptionEngine(
						_clientOperations,
						_automationHelper,
						_sharedOperations,
						_dialogSearchHelper,
						MapiHelperApp.appCulture);
				}

				return _migrationEngine;
			}
		}

		/// <summary>
		/// Reading PipeName forces the MAPIHelperPipe getter to create the pipe server and attach
		/// the message handler. The true/false result reports that step, with any exception logged
		/// and turned into false.
		/// </summary>
		public bool InitializeClientHelperPipe()
		{
			try
			{
				string pipeName = MAPIHelperPipe.PipeName;
				ClientAppLogging.Log(string.Format("Initialize listening for messages to {0}", pipeName), TraceEventType.Verbose);

				return true;
			}
			catch (Exception ex)
			{
				ClientAppLogging.Log(string.Format("Failed to initialize listening for messages to MAPIHelperPipe"), ex, TraceEventType.Error);

				return false;
			}
		}

		/// <summary>
		/// Created once, from the name in ApplicationConstants.Pipe.Names.MAPIHelperPipe. The
		/// handler is attached only at creation, so it is subscribed once per instance. Every Send
		/// method uses this same server, so sending first would also create it.
		/// </summary>
		private NamedPipeStreamServer MAPIHelperPipe
		{
			get
			{
				if (_MAPIHelperPipe == null)
				{
					_MAPIHelperPipe = new NamedPipeStreamServer(ApplicationConstants.Pipe.Names.MAPIHelperPipe);
					_MAPIHelperPipe.MessageReceived += appToHelper_MessageReceived;
				}

				return _MAPIHelperPipe;
			}
		}

		/// <summary>
		/// Returns null instead of throwing when the payload cannot be deserialized. The caller
		/// then fails when it reads the action from the null result, and its outer catch sends the
		/// reply.
		/// </summary>
		private IMessage DeserializeMessage(MessageEventArgs args)
		{
			try
			{
				return MessageSerializers.DeserializeMessage(args.Message);
			}
			catch (Exception ex)
			{
				ClientAppLogging.Log("Exception deserializing message received from application", ex, TraceEventType.Error, 7575757);
				return null;
			}
		}

		/// <summary>
		/// Handles one incoming message, and every path except ExitDueToSignout ends by sending one
		/// HelperActionResultData back. The inner catch covers failures while running an action and
		/// keeps the real action name and message id. The outer catch covers failures before the
		/// result object exists, such as a bad payload or a message that is not an ActionMessage,
		/// and replies under a fresh Guid.
		/// </summary>
		private void appToHelper_MessageReceived(object sender, MessageEventArgs args)
		{
			// Stays as the reply's action when the failure happens before the message's own action
			// is read. Once the action is read, even the outer catch replies under the real name.
			string action = "exception";
			try
			{
				var actionMessage = (ActionMessage)DeserializeMessage(args);
				action = actionMessage.Action;
				ClientAppLogging.Log(string.Format("Message Received by helper: {0} {1}", action, actionMessage.MessageId), TraceEventType.Verbose);
				var helperActionResultData = new HelperActionResultData(action, actionMessage.MessageId);
				// Starting as failure means any branch that never sets success reports failure.
				helperActionResultData.success = false;
				try
				{
					if (action == "ExitDueToSignout")
					{
						ClientAppLogging.Log(string.Format("Exiting MAPIHelper {0}", actionMessage.Data), TraceEventType.Warning);
						// The process is stopped and the method returns without sending any reply
						// for this message.
						MapiHelperApp.App.StopThisProcess();
						return;
					}

					// When the property gives back null, the action is answered as failed, with
					// this message as the reason and no engine call.
					if (MigrationEngine == null)
					{
						string message = string.Format("{0} cannot proceed because MigrationEngine is null", action);
						ClientAppLogging.Log(message, TraceEventType.Verbose);
						helperActionResultData.success = false;
						helperActionResultData.reason = message;
					}
					else if ((action == "GetOutlookVersionViaRedemption"))
					{
						try
						{
							ClientAppLogging.Log(string.Format("GetOutlookVersionViaRedemption"), TraceEventType.Verbose);
							helperActionResultData.strValue1 = MigrationEngine.GetOutlookVersionViaRedemption();
							helperActionResultData.success = true;
							helperActionResultData.reason = "";
						}
						catch (Exception ex)
						{
							ClientAppLogging.Log("Exception in GetOutlookVersionViaRedemption", ex, TraceEventType.Error, 7575757);
							helperActionResultData.reason = "Exception in GetOutlookVersionViaRedemption. " + ex.Message;
							helperActionResultData.success = false;
						}
					}
					else
					{
						ClientAppLogging.Log(string.Format("Load migration data: {0}", action), TraceEventType.Verbose);
						// Loaded once per message, and the cases below take profile names,
						// credentials and server settings from it. A failure while loading it
						// lands in the inner catch before the switch runs.
						var configurationSettings = _clientOperations.RefreshClientMigrationDataInMemory.MigrationSettings.ConfigurationSettings;

						ClientAppLogging.Log(string.Format("Handle message by helper: {0}", action), TraceEventType.Verbose);
						switch (action)
						{
							case "CalculateStoreSize":
								// Data carries the profile and store names between tags. For
								// example, "<profile>Outlook</profile><store>Mailbox</store>"
								// gives start 0+9=9 and length 16-9=7, so the name is "Outlook".
								// If a closing tag is absent, IndexOf returns -1, the length goes
								// negative and Substring throws into the inner catch.
								var startMark = actionMessage.Data.IndexOf("<profile>") + "<profile>".Length;
								var length = actionMessage.Data.IndexOf("</profile>") - startMark;
								var sourceProfileName = actionMessage.Data.Substring(startMark, length);
								startMark = actionMessage.Data.IndexOf("<store>") + "<store>".Length;
								length = actionMessage.Data.IndexOf("</store>") - startMark;
								var sourceStoreName = actionMessage.Data.Substring(startMark, length);
								// The store size comes back as the double result, and the deleted
								// and total item counts as the two int results. Either count may
								// be null.
								helperActionResultData.doubleValue1 = MigrationEngine.CalculateStoreSize(sourceProfileName, sourceStoreName, out int? deletedItemsCount, out int? totalItemsCount);
								helperActionResultData.intValue1 = deletedItemsCount;
								helperActionResultData.intValue2 = totalItemsCount;
								helperActionResultData.success = true;
								helperActionResultData.reason = "";
								break;

							case "CaptureEmailData":
								var emailAddress = actionMessage.Data; //caller/message provides the email address value to capture
								var emailData = PersistedClientData.GetEmailData();
								// On failure the engine fills the reason through the ref argument,
								// and the email data is saved to file only when capture succeeds.
								helperActionResultData.success = MigrationEngine.CaptureEmailData(emailAddress, emailData, 1, ref helperActionResultData.reason, true, true);
								if (helperActionResultData.success == true)
								{
									emailData.SaveDataToFile();
								}

								break;

							case "CreateProfile":
								// Credential Manager setup is best-effort. A failure is only
								// logged, with a reason containing "Exists" treated as the entry
								// already being present, and profile creation below runs either
								// way.
								if (configurationSettings.AddCredsToCredentialManager == true)
								{
									string reasonForPWSetFailure = string.Empty;
									string password = _clientOperations.PasswordForDestinationProfile();
									ClientAppLogging.Log("See if we can set the credentials manager password for this user prior to configuring profile", TraceEventType.Verbose);
									string outlookMajorVersion = OfficeHelper.OutlookMajorVersion();
									if (!SetPasswordForEmail(configurationSettings.EmailAddress365, configurationSettings.AutodiscoverEndpoint365, password, outlookMajorVersion, false, ref reasonForPWSetFailure))
									{
										if (reasonForPWSetFailure.Contains("Exists"))
										{
											ClientAppLogging.Log(string.Format("Credentials manager already has password for this account {0}", configurationSettings.EmailAddress365), TraceEventType.Verbose);
										}
										else
										{
											ClientAppLogging.Log("Could not set the credentials manager password for this user prior to configuring profile. " + reasonForPWSetFailure, TraceEventType.Verbose);
										}
									}
								}

								var pwForProfile = _clientOperations.PasswordForDestinationProfile();
								// The connection-point flag is derived from the server URL, and
								// the reason comes back through the out field.
								helperActionResultData.success = MigrationEngine.CreateProfile(
									configurationSettings.ProfileName,
									configurationSettings.UserName365,
									pwForProfile,
									configurationSettings.EmailAddress365,
									configurationSettings.ServerURL,
									configurationSettings.ProxyServer,
									configurationSettings.CertPrinName,
									ClientAutodiscover.ServerIsConnectionPoint(configurationSettings.ServerURL),
									configurationSettings.CreateProfileWithNoCacheMode,
									configurationSettings.SourceProfileName,
									out helperActionResultData.reason,
									false);
								break;

							case "DeleteExistingProfile":
								string profName = actionMessage.Data;
								helperActionResultData.success = MigrationEngine.DeleteExistingProfileByName(profName, out helperActionResultData.reason);
								break;

							case "GetActiveProfileFromOutlookSession":
								helperActionResultData.success = MigrationEngine.GetActiveProfileFromOutlookSession(out helperActionResultData.strValue1);
								break;

							case "GetBusinessRules":
								string profileName = actionMessage.Data;
								helperActionResultData.success = MigrationEngine.GetBusinessRules(profileName, ref helperActionResultData.reason);
								break;

							case "GetEmailConfigurationReport":
								helperActionResultData.success = MigrationEngine.GetEmailConfigurationReport();
								break;

							case "GetListOfProfiles":
								try
								{
									//determine if ProfMan should be used or not - note initial call will have the value specified by the caller, but a retry will use the other mode
									string data = actionMessage.Data;
									// Null Data is turned into an empty string so the Contains
									// checks below do not throw, which leaves both flags false.
									if (string.IsNullOrEmpty(data))
									{
										data = "";
									}

									// The flags are plain substring checks; for example,
									// "useProfMan,skipBravoTroProfiles" sets both to true.
									bool useProfManData = data.Contains("useProfMan");
									bool skipBravoTroProfilesData = data.Contains("skipBravoTroProfiles");
									try
									{
										helperActionResultData.stringList = MigrationEngine.GetListOfProfiles(
											out helperActionResultData.strValue1,
											skipBravoTroProfilesData,
											useProfManData);
									}
									catch
									{
										//retry by flipping the useProfMan value
										helperActionResultData.stringList = MigrationEngine.GetListOfProfiles(
											out helperActionResultData.strValue1,
											skipBravoTroProfilesData,
											!useProfManData);
									}

									// The profile list comes back in stringList and the extra
									// string in strValue1, whichever mode produced them.
									helperActionResultData.success = true;
									helperActionResultData.reason = "";
								}
								catch (Exception ex)
								{
									// Reached only when the retry with the flipped mode also
									// throws.
									ClientAppLogging.Log("Exception in GetListOfProfiles.", ex, TraceEventType.Error, 7575757);
									helperActionResultData.reason = "Exception in GetListOfProfiles.";
									helperActionResultData.success = false;
								}

								break;

							case "GetNamesOfStoresAvailableOnProfile":
								bool isMOCRunning = false;
								string profileNameForImport = actionMessage.Data;
								try
								{
									// The MOC-running flag is copied into boolValue1 on both
									// paths. On an exception it holds false unless the engine
									// assigned it before throwing.
									helperActionResultData.stringList = MigrationEngine.GetNamesOfStoresAvailableToMigrateOnProfile(profileNameForImport, out helperActionResultData.strValue1, out isMOCRunning);
									helperActionResultData.boolValue1 = isMOCRunning;
									helperActionResultData.success = true;
									helperActionResultData.reason = "";
								}
								catch (Exception ex)
								{
									helperActionResultData.boolValue1 = isMOCRunning;
									helperActionResultData.success = false;
									helperActionResultData.reason = ex.Message;
								}

								break;

							case "GetAllAccountsInSourceProfile":
								string sourceProfName = actionMessage.Data;
								try
								{
									helperActionResultData.stringList = MigrationEngine.GetAllAccountsInSourceProfile(sourceProfName);
									helperActionResultData.success = true;
									helperActionResultData.reason = string.Empty;
								}
								catch (Exception ex)
								{
									helperActionResultData.stringList = MigrationEngine.GetAllAccountsInSourceProfile(sourceProfName);
									helperActionResultData.success = false;
									helperActionResultData.reason = ex.Message;
								}

								break;

							case "IsBravoTroInvitationInProfile":
								//profile name string will be passed as ActionMessage's Data
								string testProfileName = actionMessage.Data;
								helperActionResultData.success = MigrationEngine.IsBravoTroInvitationInProfile(
									testProfileName,
									DateTime.MinValue,
									out helperActionResultData.strValue1);
								break;

							case "MakeProfileDefault":
								//profile name string will be passed as ActionMessage's Data
								bool outlookLoadedWithProfile = false;
								string profileToMakeDefault = actionMessage.Data;
								// Besides success and reason, the client gets back in boolValue1
								// whether Outlook is loaded with that profile.
								helperActionResultData.success = MigrationEngine.MakeProfileDefaultByName(
									profileToMakeDefault,
									ref helperActionResultData.reason,
									ref outlookLoadedWithProfile);
								helperActionResultData.boolValue1 = outlookLoadedWithProfile;
								break;

							case "PreMigrationCheck":
								//profile name string will be passed as ActionMessage's Data
								string profNameToCheck = actionMessage.Data;
								// A name that differs from the configured profile only triggers a
								// warning. The check still runs against the name sent in Data,
								// with the source profile, store and credentials taken from
								// configuration.
								if (!configurationSettings.ProfileName.Equals(profNameToCheck))
								{
									ClientAppLogging.Log(string.Format(
										"Note: the profile '{0}' being pre-checked is different than the one last created '{1}'",
										profNameToCheck,
										configurationSettings.ProfileName), TraceEventType.Warning);
								}

								helperActionResultData.success = MigrationEngine.PreMigrationCheck(
									profNameToCheck,
									configurationSettings.SourceProfileName,
									configurationSettings.SourceStoreName,
									configurationSettings.SourceUserName,
									configurationSettings.SourcePassword,
									ref helperActionResultData.reason);
								break;

							case "ValidateDestinationProfile":
								helperActionResultData.success = MigrationEngine.ValidateDestinationProfile(ref helperActionResultData.reason);
								break;

							case "PerformMigrationScopes":
								// Success is set whenever PerformMigrationScopes returns, and
								// per-scope outcomes travel in detailedResultsDict. A thrown
								// exception goes to the inner catch instead.
								helperActionResultData.detailedResultsDict = MigrationEngine.PerformMigrationScopes(new DetailedResults());
								helperActionResultData.success = true;
								helperActionResultData.reason = "";
								break;

							case "RepairProfile":
								string pwForRepair = _clientOperations.PasswordForDestinationProfile();
								// Takes the same configuration values as CreateProfile plus the
								// autodiscover endpoint, with CacheModeOff in place of the
								// no-cache setting.
								helperActionResultData.success = MigrationEngine.RepairProfileByName(
									configurationSettings.ProfileName,
									configurationSettings.UserName365,
									pwForRepair,
									configurationSettings.EmailAddress365,
									configurationSettings.AutodiscoverEndpoint365,
									configurationSettings.ServerURL,
									configurationSettings.ProxyServer,
									ClientAutodiscover.ServerIsConnectionPoint(configurationSettings.ServerURL),
									configurationSettings.CacheModeOff,
									out helperActionResultData.reason,
									false,
									true);
								break;

							// Unknown names are answered as failures rather than dropped, so the
							// client still gets a reply.
							default:
								string message = $"Unrecognized action received from client - {action}";
								ClientAppLogging.Log(message, TraceEventType.Warning);
								helperActionResultData.success = false;
								helperActionResultData.reason = message;
								break;
						}
					}
				}
				catch (Exception ex)
				{
					// This reply keeps the original message id and action name, unlike the outer
					// catch.
					string message = "An error occurred while attempting to process an action message.";
					ClientAppLogging.Log(message, ex, TraceEventType.Error, 2400001);
					helperActionResultData.reason = message + "Exception: " + ex.Message;
					helperActionResultData.success = false;
				}

				ClientAppLogging.Log(
					string.Format("{0} action handled and response sent: {1}", action, helperActionResultData.success ? "successful" : "failed"),
					TraceEventType.Verbose);
				SendHelperActionResultData(action, helperActionResultData);
			}
			catch (Exception ex)
			{
				string message = "An error occurred while attempting to process an action message.";
				ClientAppLogging.Log(message, ex, TraceEventType.Error, 2400001);
				// SendHelperActionResultData overwrites the "Exception" action given here with the
				// local action value. A new Guid is used because the message id may never have
				// been read.
				HelperActionResultData helperActionResultData = new HelperActionResultData("Exception", Guid.NewGuid());
				helperActionResultData.reason = message + "Exception: " + ex.Message;
				helperActionResultData.success = false;
				SendHelperActionResultData(action, helperActionResultData);
			}
		}

		/// <summary>
		/// Stamps the action onto the result, then sends it Base64-serialized from the Helper
		/// target to the Client target under the "HelperActionResultData" type. Send failures are
		/// logged and neither retried nor rethrown.
		/// </summary>
		private void SendHelperActionResultData(string action, HelperActionResultData helperActionResultData)
		{
			try
			{
				helperActionResultData.action = action;
				var messageData = helperActionResultData.SerializeToBase64();
				MAPIHelperPipe.SendMessage(ApplicationConstants.Pipe.Targets.Helper,
					ApplicationConstants.Pipe.Targets.Client,
					"HelperActionResultData",
					messageData);
			}
			catch (Exception ex)
			{
				ClientAppLogging.Log("Unable to send helperActionResultData", ex, TraceEventType.Error, 7575757);
			}
		}

		/// <summary>
		/// Forwards engine progress to the client as a "MigrationUpdate" message. The three methods
		/// below follow the same pattern with the MigrationMilestone, MigrationCompleted and
		/// MigrationError types, and none of them lets a send failure escape.
		/// </summary>
		public void SendHelperMigrationUpdate(UpdateArgs updateArgs)
		{
			try
			{
				var messageData = updateArgs.SerializeToBase64();
				MAPIHelperPipe.SendMessage(ApplicationConstants.Pipe.Targets.Helper, ApplicationConstants.Pipe.Targets.Client, "MigrationUpdate", messageData);
			}
			catch (Exception ex)
			{
				ClientAppLogging.Log("MAPIHelper Unable to send MigrationUpdate", ex, TraceEventType.Error, 7575757);
			}
		}

		public void SendHelperMigrationMilestone(MilestoneArgs milestoneArgs)
		{
			try
			{
				var messageData = milestoneArgs.SerializeToBase64();
				MAPIHelperPipe.SendMessage(ApplicationConstants.Pipe.Targets.Helper, ApplicationConstants.Pipe.Targets.Client, "MigrationMilestone", messageData);
			}
			catch (Exception ex)
			{
				ClientAppLogging.Log("MAPIHelper Unable to send MigrationMilestone", ex, TraceEventType.Error, 7575757);
			}
		}

		public void SendHelperMigrationComplete(CompletedArgs completedArgs)
		{
			try
			{
				var messageData = completedArgs.SerializeToBase64();
				MAPIHelperPipe.SendMessage(ApplicationConstants.Pipe.Targets.Helper, ApplicationConstants.Pipe.Targets.Client, "MigrationCompleted", messageData);
			}
			catch (Exception ex)
			{
				ClientAppLogging.Log("MAPIHelper Unable to send MigrationCompleted", ex, TraceEventType.Error, 7575757);
			}
		}

		public void SendHelperMigrationError(ErrorArgs errorArgs)
		{
			try
			{
				var messageData = errorArgs.SerializeToBase64();
				MAPIHelperPipe.SendMessage(ApplicationConstants.Pipe.Targets.Helper, ApplicationConstants.Pipe.Targets.Client, "MigrationError", messageData);
			}
			catch (Exception ex)
			{
				ClientAppLogging.Log("MAPIHelper Unable to send MigrationError", ex, TraceEventType.Error, 7575757);
			}
		}

		/// <summary>
		/// A new ClientCredManager is made on each call. The writeover flag and the ref reason are
		/// passed straight through to SafeSetEmailCredentials.
		/// </summary>
		public bool SetPasswordForEmail(string emailAddress, string autodiscoverEndpoint, string pwvalue, string outlookMajorVersion, bool writeover, ref string reason)
		{
			ClientCredManager credManger = new ClientCredManager();
			return credManger.SafeSetEmailCredentials(emailAddress, autodiscoverEndpoint, pwvalue, outlookMajorVersion, writeover, ref reason);
		}

		private IClientOperations _clientOperations;
		private IAutomationHelper _automationHelper;
		private ISharedOperations _sharedOperations;
		private IDialogSearchHelper _dialogSearchHelper;
		/// <summary>
		/// Set by the MigrationEngine getter on first use.
		/// </summary>
		private RedemptionEngine _migrationEngine;
		/// <summary>
		/// Set by the MAPIHelperPipe getter on first use, together with the message handler
		/// subscription.
		/// </summary>
		private NamedPipeStreamServer _MAPIHelperPipe;
	}
}
