using System;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// possible remedial actions in response to errors
    /// Sync runner handles retry and mge investigation
    /// Marauders CtPTM and MPT
    /// </summary>
    [Serializable]
    public enum RemedialAction
    {        
        /// <summary>
        /// Unknown is zero, the default; MarkComplete is 5.
        /// </summary>
        Unknown = 0,
        None = 1,
        Retry = 2,
        CreateMigrationTask = 3,
        CreatePartnerAlert = 4,
        MarkComplete = 5 // used when errors are ignored so mailbox shows complete
    }
}
