/*
 * Restriction on members leaving: Open (0, the default) or Closed (1).
 */
namespace GALLANIX.Common.Types
{
    public enum MemberDepartRestriction {
        Open = 0,
        Closed = 1,
    }
}
