namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using BravoTro.MigrationAssistant.Helpers.Logging;
    using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
    using CYDATIA.Client.Events.Model;
    using BravoTro.MigrationAssistant.Common.Properties;
    using System.Windows.Automation;
    using System.Windows;
    public class ZentaFenSignin : BaseDialog
    {
        public ZentaFenSignin(BaseDialog dialog) : base(dialog)
        {
            this.Priority = DialogPriority.CannotLogon;
            this.MaxRetry = 3;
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
                return DialogAction.Report;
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
        /// <param name="automationElement">The root automation element.</param>
        /// <returns></returns>
        public override bool ExecuteAction(AutomationElement automationElement)
        {
            for (int index = 1; MaxRetry >= index; index++)
            {
                try
                {
                    if (TryToPerformAction("SubmitCredentials complete for " + UserName, () => _automationHelper.SubmitCredentials(automationElement, UserName, Pw)))
                    {
                        return true;
                    }


                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Zentafen Signin Dialog execution Failed. " + ex.Message, TraceEventType.Error);
                }
            }
            return false;
        }

        /// <summary>
        /// Search element Criteria: a sign in text and a sign in button.
        /// </summary>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> { 
        new SearchCriteria () { ControlType = DialogCriteriaType.Text, Value = Resources.App_SignIn 
        },
        new SearchCriteria () { ControlType = DialogCriteriaType.Button, Value = Resources.App_SignIn 
        },
        };
    }
}
