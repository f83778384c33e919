namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows.Automation;
    using Logging;
    using Properties;
    using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
    using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
    using BravoTro.MigrationAssistant.Common.Constants;
    using CYDATIA.Client.Events.Model;
    using System.Linq;
    public class OutlookAccountsDialog : BaseDialog
    {
        public OutlookAccountsDialog(BaseDialog dialog) : base(dialog)
        {
            Priority = DialogPriority.WorkOrSchool;
            MaxRetry = 3;
        }

        public override bool IsOutlookDialog
        {
            get
            {
                return true;
            }
        }

        public override bool IsCredential
        {
            get
            {
                return true;
            }
        }

        public override DialogAction Action
        {
            get
            {
                return DialogAction.EnterCredentials;
            }
        }

        public override bool IsBravotroDialog
        {
            get
            {
                return false;
            }
        }

        public override bool IsBlockingDialog
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Executes the action
        /// </summary>
        /// <param name="automationElement"></param>
        /// <returns></returns>
        public override bool ExecuteAction(AutomationElement automationElement)
        {
           

            for (int index = 1; MaxRetry >= index; index++)
            {
                try
                {
                    //Sending a message back to main page is successful
                    var clientAuditEvent = new CydatiaClientAutomationAuditEvent(PersistedClientData.GetUserData().PCToken)
                    {
                        CorrelationId = Guid.NewGuid(),
                        Environment = AppSettings.Environment,
                        EventTime = DateTime.UtcNow,
                        MachineName = MachineHelper.UniqueMachineID,
                        Message = "Submiting credentials for " + UserName,
                        Severity = EventSeverity.Information,
                        ProcessName = ProcessName,
                        ClassName = ClassName,                  
                        Text = Texts?.FirstOrDefault(),
                        WindowName = Name,
                        IsCredentialDialog = true,
                        OutlookVersion = OfficeHelper.LastDeterminedOutlookVersion
                    };
                    _eventDispatcher.Dispatch(clientAuditEvent);



                    LoggingHelper.Log(string.Format("Outlook Accounts Dialog Executing action - message to main window being sent.{0} time", index), TraceEventType.Verbose);
                    return true;



                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Outlook Accounts action execution Failed.." + ex.Message, TraceEventType.Error);
                }
            }
            return false;
        }

        /// <summary>
        /// Search element Criteria: dialog named "Accounts" with class NUIDialog in the Outlook process.
        /// Will be logged as a credentials required problem.
        /// </summary>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> {
        new SearchCriteria () { ControlType = DialogCriteriaType.Name, Value = "Accounts",
        },
        new SearchCriteria () { ControlType = DialogCriteriaType.ProcessName, Value = "OUTLOOK"},
         new SearchCriteria () { ControlType = DialogCriteriaType.ClassName, Value = "NUIDialog"}
        };
    }
}
