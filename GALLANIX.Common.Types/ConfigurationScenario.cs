/*
 * Whether a configuration acts as source, target, or neither (NA, the zero default).
 */
namespace GALLANIX.Common.Types
{
    public enum ConfigurationScenario
    {
        NA = 0,
        AsSource = 1,
        AsTarget = 2
    }
}
