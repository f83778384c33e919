/*
 * Carries the outcome of a single action: success flag, exception, details, timing, IDs, a purge
 * flag, and the PC and user tokens. Both constructors start a result as unsuccessful and not
 * purged.
 */
namespace BravoTro.MigrationAssistant.ClientFramework.Domain
{
    using System;

    using BravoTro.MigrationAssistant.WebServiceObjects;

    public class ActionResult
    {
        public ActionResult()
        {
            Successful = false;
            Purge = false;
            TimeStamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Chains to the default constructor first, so the defaults above still hold before
        /// Information gets the given status.
        /// </summary>
        public ActionResult(string status)
            : this()
        {
            Information = new ActionInformation() { Status = status };
        }

        public bool Successful { get; set; }

        public Exception Exception { get; set; }

        public ActionInformation Information { get; set; }

        public DateTime TimeStamp { get; set; }

        public int ActionID { get; set; }

        public string ActionDescription { get; set; }

        public int TimeTaken { get; set; }

        public bool Purge { get; set; }

        public Guid PCToken { get; set; }

        public Guid UserToken { get; set; }
    }
}
