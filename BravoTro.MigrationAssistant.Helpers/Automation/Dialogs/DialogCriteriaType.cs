/*
 * Names which property of a window a search criterion compares its value against.
 */
namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    public enum DialogCriteriaType
    {
        Text,
        Password,
        Button,
        Checkbox,
        Name,
        ProcessName,
        ClassName
    }
}
