/*
 * Entity change kinds as bit flags, so Create | Update gives 5.
 */
using System;

namespace GALLANIX.Common.Types.SignalR
{
    [Flags]
    public enum EntityMessageActionType : int
    {
        None = 0,
        Create = 1,
        Read = 2,
        Update = 4,
        Delete = 8
    }
}
