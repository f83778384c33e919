/*
 * Holds the error identifiers passed between service and client as string constants whose values
 * match their names. They are grouped by order, device, authentication, contact, inventory,
 * profile, autodiscovery, password and management-request failures.
 */
namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// General Error Names
    /// </summary>
    public class ErrorNames
    {
        /// <summary>
        /// These values are compared as exact strings, so changing one breaks matching with the
        /// other side. Const values are also copied into calling assemblies at compile time, so
        /// those assemblies must be rebuilt after any change.
        /// </summary>
        public const string GeneralApplicationError = "GeneralApplicationError";
        /// <summary>
        /// OrderMissingOnDevice sits with the general error, not in the order group below.
        /// </summary>
        public const string OrderMissingOnDevice = "OrderMissingOnDevice";

        /// <summary>
        /// Order Name Errors
        /// </summary>
        public const string OrderNotFound = "OrderNotFound";

        /// <summary>
        /// Device Name Errors
        /// </summary>
        public const string EmptyPCTokenMultipleDevicesFound = "EmptyPCTokenMultipleDevicesFound";

        /// <summary>
        /// The empty-PC-token names differ by what the device lookup found: several devices, no
        /// device, or an empty user token as well.
        /// </summary>
        public const string EmptyPCTokenNoDevicesFound = "EmptyPCTokenNoDevicesFound";
        public const string EmptyPCTokenAndEmptyUserToken = "EmptyPCTokenAndEmptyUserToken";
        /// <summary>
        /// These two name the case where only one token is empty.
        /// </summary>
        public const string EmptyUserToken = "EmptyUserToken";
        public const string EmptyPCToken = "EmptyPCToken";
        public const string DeviceNotFound = "DeviceNotFound";
        public const string DeviceNotAssociatedWithOrder = "DeviceNotAssociatedWithOrder";

        /// <summary>
        /// Authentication Errors
        /// </summary>
        public const string EmptyUsernameOrPassword = "EmptyUsernameOrPassword";

        /// <summary>
        /// The rest of the authentication group adds user, password, license, eligibility, org key,
        /// migration date and order-state names. Each value is spelled exactly like its name,
        /// including letter case.
        /// </summary>
        public const string UserDoesNotExist = "UserDoesNotExist";
        public const string PasswordDoesNotMatch = "PasswordDoesNotMatch";
        public const string ZentaFenAuthenticationError = "ZentaFenAuthenticationError";
        public const string ZentaFenAuthenticationDenied = "ZentaFenAuthenticationDenied";
        public const string DeviceIsNotEligibleForCYDATIA = "DeviceIsNotEligibleForCYDATIA";
        public const string NotLicenseForCYDATIA = "NotLicenseForCYDATIA";
        public const string ContactIsMissingMigrationDate = "ContactIsMissingMigrationDate";
        public const string InvalidOrgKey = "InvalidOrgKey";
        public const string OrderIsSavedInWebsite = "OrderIsSavedInWebsite";
        public const string OrderCanceled = "OrderCanceled";
        public const string CYDATIADisabledForOrder = "CYDATIADisabledForOrder";

        /// <summary>
        /// GetDeviceNameAssociatedWithContact Errors
        /// </summary>
        public const string EmptyUsername = "EmptyUsername";

        /// <summary>
        /// Contact lookup outcomes: more than one match, no match, or a match that fails the
        /// eligibility, CRM access or order association check.
        /// </summary>
        public const string MoreThanOneContactFound = "MoreThanOneContactFound";
        public const string ContactNotFound = "ContactNotFound";
        public const string ContactNotEligibleForCYDATIA = "ContactNotEligibleForCYDATIA";
        /// <summary>
        /// This value must stay spelled exactly as written, because matching is by exact string.
        /// </summary>
        public const string VerifyCRMAcccesFailed = "VerifyCRMAcccesFailed";
        public const string ContactNotAssociatedWithAnOrder = "ContactNotAssociatedWithAnOrder";

        /// <summary>
        /// PC Inventory related errors.
        /// </summary>
        public const string FailedToClearOrderCache = "FailedToClearOrderCache";

        /// <summary>
        /// This autodiscovery verification name is listed in the inventory group.
        /// </summary>
        public const string FailedToVerifyAutoDiscovery = "FailedToVerifyAutoDiscovery";

        /// <summary>
        /// Profile related errors
        /// </summary>
        public const string RetryProfileCreationFailedAlreadySwitched = "RetryProfileCreationFailedAlreadySwitched";

        /// <summary>
        /// The profile names pair an operation (retry, create, repair, delete, verify, change,
        /// revert, remigrate or uninstall) with the condition that stopped it.
        /// </summary>
        public const string RetryProfileCreationFailedAlreadyCreated = "RetryProfileCreationFailedAlreadyCreated";
        public const string CreateProfileFailedAlreadyMigrated = "CreateProfileFailedAlreadyMigrated";
        public const string CreateProfileFailedCannotChangeProfileName = "CreateProfileFailedCannotChangeProfileName";
        public const string RepairProfileFailedNotCreatedYet = "RepairProfileFailedNotCreatedYet";
        public const string DeleteProfileFailedProfileNameRequired = "DeleteProfileFailedProfileNameRequired";
        public const string DeleteProfileFailedInvalidProfileName = "DeleteProfileFailedInvalidProfileName";
        public const string VerifyPasswordIsNotSupported = "VerifyPasswordIsNotSupported";
        public const string ChangeSelectedProfileAndStoreIsNotImplemented = "ChangeSelectedProfileAndStoreIsNotImplemented";
        public const string RevertToPreviousProfileFailed = "RevertToPreviousProfileFailed";
        public const string CannotCreateProfileBeforeMigrationDate = "CannotCreateProfileBeforeMigrationDate";
        public const string RemigrateToManuallyCreatedProfileFailedProfileNameRequired = "RemigrateToManuallyCreatedProfileFailedProfileNameRequired";
        public const string UninstallFailedMustResetAutodiscoveryRegistryFirst = "UninstallFailedMustResetAutodiscoveryRegistryFirst";
        public const string UninstallFailedOverrideRequired = "UninstallFailedOverrideRequired";

        /// <summary>
        /// Device related errors
        /// </summary>
        public const string FollowDeviceFailedAlreadyBeingFollowed = "FollowDeviceFailedAlreadyBeingFollowed";

        /// <summary>
        /// This pairs with the follow failure above, for the reverse operation.
        /// </summary>
        public const string UnfollowDeviceFailed = "UnfollowDeviceFailed";

        /// <summary>
        /// AutoDiscovery
        /// </summary>
        public const string SetAutoDiscoverRegistryFailed = "SetAutoDiscoverRegistryFailed";

        /// <summary>
        /// This is the reverse of SetAutoDiscoverRegistryFailed.
        /// </summary>
        public const string ResetAutoDiscoverRegistryFailed = "ResetAutoDiscoverRegistryFailed";

        /// <summary>
        /// Password
        /// </summary>
        public const string RequestUserDestPasswordFailed = "RequestUserDestPasswordFailed";

        /// <summary>
        /// ManagementActionRequest
        /// </summary>
        public const string ManagementActionRequestNotFound = "ManagementActionRequestNotFound";

        /// <summary>
        /// These are further request-level names that follow the management-action lookup failure.
        /// </summary>
        public const string DeviceIdMissingFromRequest = "DeviceIdMissingFromRequest";
        public const string DeviceNoLongerSupported = "DeviceNoLongerSupported";
    }
}
