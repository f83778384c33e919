/*
 * Outcome of a ping check in large explicit codes; Success is 772370001, not the first value.
 */
namespace GALLANIX.Common.Types
{
    public enum PingResultType
    {
        UnknownError = 772370000,
        Success = 772370001,
        InsufficientPermissions = 772370002,
        MissingResource = 772370003,
        Throttled = 772370004,
        IntentionallySkipped = 772370005
    }
}
