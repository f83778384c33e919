/*
 * Error urgency where Critical is 1 and VeryLow is 5; Unknown is 0.
 */
using System;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public enum ErrorPriority
    {        
        Unknown = 0,
        Critical = 1,
        High = 2,
        Medium = 3,
        Low = 4,
        VeryLow = 5
    }
}
