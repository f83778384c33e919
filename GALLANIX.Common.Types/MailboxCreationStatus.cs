/*
 * Result of trying to create a mailbox, with explicit codes 0 to 14. Unknown has no explicit
 * value, so it takes 15, one past TryAgainLaterReceived. Inserting a member before it would shift
 * its number.
 */
namespace GALLANIX.Common.Types
{
    public enum MailboxCreationStatus
    {
        AlreadyExisted = 0,
        NewlyCreated = 1,
        Skipped = 2,
        Error = 3,
        OutOfLicenses = 4,
        NonExistantOnDirSyncedAccount = 5,
        AddressInUseOnDirSyncedAccount = 6,
        PerformedCleanUpTryAgainIn15 = 7,
        CouldNotFindMailbox = 8,
        FoundResourceRoom = 9,
        MappedToADifferentDomain = 10,
        UserNameOrPasswordIsIncorrect = 11,
        OperationTimeOut = 12,
        Throttled = 13,
        TryAgainLaterReceived = 14,
        Unknown 
    }
}
