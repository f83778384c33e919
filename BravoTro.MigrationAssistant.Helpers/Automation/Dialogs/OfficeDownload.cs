using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Automation;
using BravoTro.MigrationAssistant.Helpers.Properties;

namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    public class OfficeDownload : BaseDialog
    {
        public OfficeDownload(BaseDialog dialog) : base(dialog)
        {
            this.Priority = DialogPriority.OfficeDownload;
            this.MaxRetry = 10;
        }

        public override bool IsOutlookDialog
        {
            get
            {
                return false;
            }
        }

        public override bool IsCredential
        {
            get
            {
                return false;
            }
        }

        public override DialogAction Action
        {
            get
            {
                return DialogAction.Wait;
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
                    LoggingHelper.Log(string.Format("Closing Microsoft Office download action..{0} time", index), TraceEventType.Verbose);
                    if (_automationHelper.CloseDialog(automationElement))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Closing Microsoft Office download Failed.." + ex.Message, TraceEventType.Error);
                }
            }
            return false;
        }

        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> { 
        new SearchCriteria () { ControlType = DialogCriteriaType.Text, Value = Resources.Dialog_OfficeDownload 
        }
         };
    }
}
