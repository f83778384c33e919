/*
 * Restriction on members joining: Open, Closed, or ApprovalRequired; Open is the default.
 */
namespace GALLANIX.Common.Types
{
    public enum MemberJoinRestriction {
        Open = 0,
        Closed = 1,
        ApprovalRequired = 2,
    }
}
