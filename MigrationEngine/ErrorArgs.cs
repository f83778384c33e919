/*
 * Event data for an error: the exception, a readable message, and whether it halts.
 */
using System;

namespace MigrationEngine
{
    [Serializable]
    public class ErrorArgs : EventArgs
    {
        public bool Halting { get; set; }
        public string FriendlyMessage { get; set; }
        public Exception Error { get; set; }
    }
}
