/*
 * Defines the string values for Outlook migration scope in two parallel forms: readable names in
 * MailboxItemTypes and short codes in ScopeCodes. It also holds account type, store type and
 * command names. IsAnyDataInScope reads a scope list that may mix both forms. It reports whether
 * any item folder, as opposed to a setting or command, was chosen.
 */
using System.Collections.Generic;

namespace BravoTro.MigrationAssistant.Common.Constants
{
    public static class OutlookConstants
    {
        /// <summary>
        /// Counts only the eight item folders, in either form: mail, deleted, sent, contacts,
        /// calendar, journal, tasks and notes. Settings such as "RULE" or "Categories" never make
        /// it true. List.Contains compares ordinally and is case-sensitive, so "mail" matches
        /// neither "Mail" nor "MAIL". An empty list returns false, and a null list throws. Example:
        /// {"RULE", "Calendar"} gives true through MailboxItemTypes.Calendar, while {"RULE",
        /// "SIGNATURE"} gives false.
        /// </summary>
        public static bool IsAnyDataInScope(List<string> Scopes)
        {
            return (
                                Scopes.Contains(MailboxItemTypes.Mail) ||
                                Scopes.Contains(MailboxItemTypes.DeletedItems) ||
                                Scopes.Contains(MailboxItemTypes.SentItems) ||
                                Scopes.Contains(MailboxItemTypes.Contacts) ||
                                Scopes.Contains(MailboxItemTypes.Calendar) ||
                                Scopes.Contains(MailboxItemTypes.JournalItems) ||
                                Scopes.Contains(MailboxItemTypes.Tasks) ||
                                Scopes.Contains(MailboxItemTypes.Notes) ||
                                Scopes.Contains(ScopeCodes.Mail) ||
                                Scopes.Contains(ScopeCodes.DeletedItems) ||
                                Scopes.Contains(ScopeCodes.SentItems) ||
                                Scopes.Contains(ScopeCodes.Contacts) ||
                                Scopes.Contains(ScopeCodes.Calendar) ||
                                Scopes.Contains(ScopeCodes.JournalItems) ||
                                Scopes.Contains(ScopeCodes.Tasks) ||
                                Scopes.Contains(ScopeCodes.Notes));
        }

        /// <summary>
        /// These are static fields, not const, so they are read at run time and can be reassigned,
        /// unlike the const sets below.
        /// </summary>
        public static class AccountType
        {
            public static string Exchange = "Exchange";
            public static string POP3 = "POP3";
            public static string IMAP = "IMAP";
        }

        public static class StoreType
        {
            public static string OST = "OST";
            public static string PST = "PST";
        }

        /// <summary>
        /// Some values contain spaces or hyphens, so they must be matched exactly as written. Being
        /// const, they are compiled into the calling code.
        /// </summary>
        public static class MailboxItemTypes
        {
            public const string Mail = "Mail";
            public const string Tasks = "Tasks";
            public const string Calendar = "Calendar";
            public const string Contacts = "Contacts";
            public const string Notes = "Notes";
            public const string DeletedItems = "Deleted Items";
            public const string SentItems = "Sent Items";
            public const string JournalItems = "Journal Items";
            public const string Categories = "Categories";
            public const string Rules = "Rules";
            public const string SyncIssues = "Sync Issues";
            public const string AttachedPSTFiles = "PST Files";
            public const string SharedMailboxes = "Shared Mailboxes";
            public const string AutoCompleteData = "AutoComplete Data";
            public const string CalendarOptions = "Calendar Options";
            public const string SignatureSettings = "Signature Settings";
            public const string JunkMailOptions = "Junk-Mail Options";
            public const string QuickSteps = "Quick Steps";
            public const string Searches = "Searches";
            public const string OutOfOfficeSettings = "Out Of Office Settings";
        }

        public static class MigrationCommands
        {
            public const string SwitchProfile = "Switch Profile";
        }

        /// <summary>
        /// Pairs with MailboxItemTypes by member name, and Switch is the only code without a
        /// counterpart there. A code is not always its name in capitals, for example Contacts is
        /// "CONTACT" and Rules is "RULE".
        /// </summary>
        public static class ScopeCodes
        {
            public const string Switch = "SWITCH";
            public const string Mail = "MAIL";
            public const string Tasks = "TASKS";
            public const string Calendar = "CALENDAR";
            public const string Contacts = "CONTACT";
            public const string Notes = "NOTE";
            public const string DeletedItems = "DELETED";
            public const string SentItems = "SENTITEMS";
            public const string JournalItems = "JOURNAL";
            public const string Categories = "CATEGORIES";
            public const string Rules = "RULE";
            public const string SyncIssues = "SYNC";
            public const string AttachedPSTFiles = "ATTACHPST";
            public const string SharedMailboxes = "ATTACHSHARED";
            public const string AutoCompleteData = "AUTOCOMPLETE";
            public const string CalendarOptions = "CALOPTS";
            public const string SignatureSettings = "SIGNATURE";
            public const string JunkMailOptions = "JUNKOPTS";
            public const string QuickSteps = "QUICKSTEPS";
            public const string Searches = "SEARCH";
            public const string OutOfOfficeSettings = "OOF";
        }
    }
}
