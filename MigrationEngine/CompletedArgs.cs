/*
 * Event data for a finished migration: a success flag, an optional bring-to-front request and
 * detailed results.
 */
using GALLANIX.Common.Types;
using System;

namespace MigrationEngine
{
    [Serializable]
    public class CompletedArgs : EventArgs
    {
        public bool Success { get; set; }
        public bool? BringToFront { get; set; }
        public DetailedResults DetailedResults { get; set; }
    }
}
