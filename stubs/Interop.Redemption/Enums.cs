// Plain stand-in of Outlook's MAPI (Redemption) for this machine, written from the project's callers:
// the enumerations and MAPI property tags they name.
namespace Redemption
{
    public enum TxStoreKind
    {
        skUnknown = 0,
        skPstAnsi = 1,
        skPstUnicode = 2,
        skPrimaryExchangeMailbox = 3,
        skDelegateExchangeMailbox = 4,
        skPublicFolders = 5,
        skIMAP4 = 6,
        skHotmail = 7,
        skEAS = 8,
        skBCM = 9
    }

    public enum rdoDefaultFolders
    {
        olFolderDeletedItems = 3,
        olFolderSentMail = 5,
        olFolderInbox = 6,
        olFolderCalendar = 9,
        olFolderContacts = 10,
        olFolderJournal = 11,
        olFolderNotes = 12,
        olFolderTasks = 13
    }

    public enum rdoAccountType
    {
        atOther = 0,
        atExchange = 1,
        atPOP3 = 2,
        atIMAP = 3,
        atHTTP = 4,
        atLDAP = 5,
        atMAPI = 6,
        atPST = 7,
        atEAS = 8
    }

    public enum rdoExchangeConnectionMode
    {
        olNoExchange = 0,
        olDisconnected = 300,
        olCachedConnectedFull = 700,
        olOnline = 800
    }

    public enum rdoItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1,
        olContactItem = 2,
        olTaskItem = 3,
        olNoteItem = 5
    }

    public enum rdoFolderKind
    {
        fkGeneric = 1,
        fkSearch = 2
    }

    public enum rdoCategoryColor
    {
        olCategoryColorNone = -1
    }

    public enum rdoCategoryShortcutKey
    {
        olCategoryShortcutKeyNone = 0
    }

    /// <summary>
    /// MAPI property tags (PT_LONG ends in 0003, PT_UNICODE in 001F).
    /// </summary>
    public enum MAPITags
    {
        PR_DISPLAY_NAME = 0x3001001F,
        PR_RESOURCE_FLAGS = 0x30090003,
        PR_INTERNET_CONTENT_ID = 0x3712001F,
        PR_INTERNET_MIME_HEADERS = 0x7D001F,
        PR_INTERNET_CONVERSION_HINTS = 0x5909001F,
        PR_INTERNET_ADDRESS_CONVERSION = 0x5910001F,
        PR_MAX_RECEIVED_HEADERS = 0x5911001F,
        PR_PROFILE_HOME_SERVER = 0x6602001F,
        PR_PROFILE_UNRESOLVED_NAME = 0x6607001F,
        PR_PROFILE_UNRESOLVED_SERVER = 0x6608001F,
        PR_PROFILE_OPEN_FLAGS = 0x66090003,
        PR_PROFILE_TYPE = 0x660A0003,
        PR_PROFILE_DISPLAYNAME_SET = 0x66150003,
        PR_ROH_FLAGS = 0x66230003,
        PR_ROH_PROXY_PRINCIPAL_NAME = 0x6625001F,
        PR_ROH_PROXY_AUTH_SCHEME = 0x66270003,
        PR_PROFILE_SERVER = 0x662A001F
    }
}
