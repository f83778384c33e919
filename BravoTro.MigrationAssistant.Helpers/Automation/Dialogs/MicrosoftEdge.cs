using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using CYDATIA.Client.Events.Model;
using System;
using System.Collections.Generic;

namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    class MicrosoftEdge : BaseDialog
    {
        public MicrosoftEdge(BaseDialog dialog) : base(dialog)
        {
            this.Priority = DialogPriority.Browser;
            this.MaxRetry = 0;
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

        public override bool IsBlockingDialog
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
                return DialogAction.Ignore;
            }
        }

        public override bool IsBravotroDialog
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Microsoft Edge browser window.
        /// </summary>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> { 
        new SearchCriteria () {
            ControlType = DialogCriteriaType.Name,
            Value="Microsoft Edge"
        }
         };
    }
}
