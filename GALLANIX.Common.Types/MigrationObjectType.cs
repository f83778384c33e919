/*
 * Kinds of migrated item, numbered in steps of ten up to 70, then Files 100, Shortcut 110 and NA
 * 999.
 */
namespace GALLANIX.Common.Types
{
    public enum MigrationObjectType
    {
        Messages = 0,
        Contacts = 10,
        Appointments = 20,
        Tasks = 30,
        Notes = 40,
        JournalEntries = 50,
        Categories = 60,
        Groups = 70,
        Files = 100,
        Shortcut = 110,
        NA = 999
    }
}
