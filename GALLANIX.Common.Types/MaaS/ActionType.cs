/*
 * Bit flags: single actions are powers of two and composites OR them together. For example, CRUD
 * is 1|2|4|8 = 15 and LicenseAdmin is 2|64|128 = 194.
 */
using System;

namespace GALLANIX.Common.Types.MaaS
{
    [Flags]
    public enum ActionType
    {
        None = 0,
        Create = 1,
        Read = 2,
        Update = 4,
        RU = Read | Update,
        Delete = 8,
        CRUD = Create | Read | Update | Delete,
        SyncCProvider = 16,
        ProcessCProviderActions = 32,
        CProviderAdmin = CRUD | SyncCProvider | ProcessCProviderActions, // = 63
        AssignLicense = 64,
        UnassignLicense = 128,
        LicenseAdmin = Read | AssignLicense | UnassignLicense,
        ResetCPUserPassword = 256
    }
}
