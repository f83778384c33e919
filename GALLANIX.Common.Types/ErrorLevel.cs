/*
 * Scope an error applies to, from a single item (1) up to a whole mailbox (5).
 */
using System;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public enum ErrorLevel
    {
        Unknown = 0,
        ItemError = 1,
        BatchError = 2,
        FolderContentError = 3,
        FolderError = 4,
        MailboxError = 5,
    }
}
