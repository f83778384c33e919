/*
 * Audit event listing email accounts that are not migrating, with per-provider counts computed
 * once in the constructor. Each address is matched case-insensitively by substring against a fixed
 * sequence of domains and counts toward the first one it contains. Addresses matching none of them
 * stay in the list but add to no count.
 */
using System;
using System.Collections.Generic;
using GALLANIX.RALDEZO.EventManagement;

namespace CYDATIA.Client.Events.Model
{
    public class CydatiaClientNonMigratingEmailsEvent : ClientAuditEvent
    {
        public CydatiaClientNonMigratingEmailsEvent(Guid? entityId, IList<string> nonMigratingEmails)
            : base("CydatiaClientNonMigratingEmailsEvent", EventSeverity.Information)
        {
            EventTime = DateTime.UtcNow;
            CorrelationId = Guid.NewGuid();
            EntityId = entityId;
            NonMigratingEmailAccounts = nonMigratingEmails;
            ComcastCount = 0;
            GmailCount = 0;
            HotmailCount = 0;
            OutlookCount = 0;
            UKHotmailCount = 0;
            VerizonCount = 0;
            foreach (string nonMigratingEmail in NonMigratingEmailAccounts)
            {
                // The continue after each match makes an address count once, toward the earliest
                // matching check in this order.
                if (nonMigratingEmail.ToLowerInvariant().Contains("comcast.net"))
                {
                    ComcastCount++;
                    continue;
                }

                if (nonMigratingEmail.ToLowerInvariant().Contains("gmail.com"))
                {
                    GmailCount++;
                    continue;
                }


                if (nonMigratingEmail.ToLowerInvariant().Contains("hotmail.com"))
                {
                    HotmailCount++;
                    continue;
                }
                if (nonMigratingEmail.ToLowerInvariant().Contains("outlook.com"))
                {
                    OutlookCount++;
                    continue;
                }

                if (nonMigratingEmail.ToLowerInvariant().Contains("hotmail.co.uk"))
                {
                    UKHotmailCount++;
                    continue;
                }

                if (nonMigratingEmail.ToLowerInvariant().Contains("verizon.net"))
                {
                    VerizonCount++;
                    continue;
                }
            }
        }

        /// <summary>
        /// Replacing this list after construction does not recompute the counts.
        /// </summary>
        public IList<string> NonMigratingEmailAccounts { get; set; }

        public int GmailCount { get; protected set; }

        public int OutlookCount { get; protected set; }

        public int HotmailCount { get; protected set; }

        public int ComcastCount { get; protected set; }
        public int UKHotmailCount { get; protected set; }
        public int VerizonCount { get; protected set; }
    }
}
