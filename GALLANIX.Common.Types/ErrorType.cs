/*
 * Whether an error was expected or unexpected; Unknown is the zero default.
 */
using System;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public enum ErrorType
    {
        Unknown = 0,
        Expected = 1,
        Unexpected = 2
    }
}
