/*
 * Specific reasons a migration error was raised, numbered 0 to 25. Members 13 to 18 repeat the
 * names in ErrorReasonGroup but with other numbers; for example, Permissions is 13 here and 1
 * there. Converting between the two enums has to go by name, not by casting the integer.
 */
using System;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public enum ErrorReason
    {
        Unknown = 0,        
        NoMailboxAssociatedWithAddress = 1,
        TimeoutsReceived = 2,       
        DBUnavailableReceived = 3,        
        SourceServerError = 4,        
        PossibleSourceThrottling = 5,
        TooManySourceConnections = 6,
        MimeOrSchemaError = 7,
        ExceededTypeFailureRate = 8,
        MailboxExceededBravoTroMigrationThreshold = 9,
        MailboxReportedAsFull = 10,
        NoItemsWereMigrated = 11,
        NeedsManualIntervention = 12,        
        // group of errors
        Permissions = 13,
        Connection = 14,
        Credentials = 15,
        BadData = 16,
        Size = 17,
        Other = 18,
        DestCredentials = 19,
        PublicFolderNeedsManualCreation = 20,
        CorruptedCategoryXml = 21,
        MicrosoftServiceBus = 22,
        DestinationPermission = 23 ,
        DestinationPermissionAtFolderLevel = 24,
        SourcePermissionAtFolderLevel = 25
    }
}
