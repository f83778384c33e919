/*
 * Event data carrying a window name and an associated data string.
 */
using System;

namespace MigrationEngine
{
    [Serializable]
    public class HandleDialogArgs : EventArgs
    {
        public string WindowName { get; set; }
        public string data { get; set; }
    }
}
