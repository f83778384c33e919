/*
 * How much a restore takes: chosen items, the whole subscription, or every item of one type.
 */
namespace GALLANIX.Common.Types.Backup
{
    public enum RestoreAlgorithm
    {
        SelectedItems = 0,
        EntireSubscription = 1,
        AllItemsOfType = 2
    }
}
