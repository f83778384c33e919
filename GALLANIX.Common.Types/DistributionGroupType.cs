/*
 * Group kinds: Distribution is 1 and Security, left implicit, becomes 2; zero matches neither.
 */
namespace GALLANIX.Common.Types
{
    public enum DistributionGroupType
    {
        Distribution = 1,
        Security,
    }
}
