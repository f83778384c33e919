/*
 * Which side's license is charged; neither member is 0, so default matches none.
 */
namespace GALLANIX.Common.Types
{
    public enum MigrationLicenseChargeAuthority
    {
        Source = 772370000,
        Destination = 772370001
    }
}
