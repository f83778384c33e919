/*
 * Broad error categories, 0 to 6; names match ErrorReason members but numbers differ.
 */
using System;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public enum ErrorReasonGroup
    {
        Unknown = 0,
        Permissions = 1,
        Connection = 2,
        Credentials = 3,
        BadData = 4,
        Size = 5,
        Other = 6
    }
}
