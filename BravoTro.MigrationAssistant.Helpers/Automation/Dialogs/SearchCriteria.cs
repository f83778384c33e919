namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    public class SearchCriteria
    {
        public DialogCriteriaType ControlType;
        public string Value;
        public bool IgnoreAllowed;
    }
}
