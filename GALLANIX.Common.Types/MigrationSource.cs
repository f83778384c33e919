/*
 * Serializable description of one source domain for a migration: who hosts its mail and who
 * registers it, whether each was found in CRM or supplied by the customer, credentials and server
 * connection for the mail host, and flags choosing what to migrate. The domain is kept lower-case
 * and trimmed, and a short label is derived from its first segment. The constructor fixes the
 * starting state of the flags, so an unconfigured instance defaults to mail migration without the
 * website.
 */
using System;
namespace GALLANIX.Common.Types {
    [Serializable]
    public class MigrationSource {
        private string _sDomain;

        public Nullable<Guid> MigrationSourceID { get; set; }

        /// <summary>
        /// Normalized on both set and get, so values compare consistently regardless of case or
        /// surrounding spaces; the backing field starts null, so it must be assigned a non-null
        /// value before it is read, and assigning null throws.
        /// </summary>
        public string Domain {
            get {
                return this._sDomain.ToLower().Trim();
            }
            set {
                this._sDomain = value.ToLower().Trim();
            }
        }

        public Nullable<Guid> MailHosterCrmId { get; set; }

        public string CustomerSuppliedMailHoster { get; set; }
        public string CustomerSuppliedMailHosterUrl { get; set; }

        public string MailHosterName { get; set; }
        public string MailHosterSeedEmail { get; set; }
        public string MailHosterSeedEmailUsername { get; set; }
        public string MailHosterSeedEmailPassword { get; set; }

        public string MailHosterAdminUsername { get; set; }
        public string MailHosterAdminPassword { get; set; }

        public EmailProtocol MailHosterProtocol { get; set; }

        public string MailHosterServerUri { get; set; }
        public int MailHosterServerPort { get; set; }

        public string DiscoveredAutodiscoverUrl { get; set; }

        public bool MailHosterFoundInCrm { get; set; }
        public bool MailHosterHasAutomationScript { get; set; }
        public string MailHosterAutomationScriptName { get; set; }

        public bool MailHosterSupportsExchange { get; set; }
        public bool MailHosterSupportsExchangeExclusively { get; set; }

        public Nullable<Guid> RegistrarCrmId { get; set; }

        public string CustomerSuppliedRegistrar { get; set; }
        public string CustomerSuppliedRegistrarUrl { get; set; }

        public string RegistrarName { get; set; }
        public string RegistrarUsername { get; set; }
        public string RegistrarPassword { get; set; }

        public bool RegistrarRequestLoginURL { get; set; }

        public bool RegistrarHasAutomationScript { get; set; }
        public string RegistrarAutomationScriptName { get; set; }

        public string VerifyRegistrarRequestId { get; set; }
        public Nullable<bool> RegistrarCredsVerified { get; set; }

        public bool AllowDnsFullService { get; set; }

        public bool IsSSI { get; set; }

        public bool MigrateMail { get; set; }
        public bool MigrateWebsite { get; set; }

        public bool CreateDomainAtDestination { get; set; }

        /// <summary>
        /// Takes the text before the first dot and strips hyphens: "my-shop.co.uk" gives IndexOf 7,
        /// Substring "my-shop", result "myshop". With no dot (IndexOf -1) or a leading dot (0), the
        /// whole domain is returned with its hyphens kept.
        /// </summary>
        public string RecommendedOnMicrosoftDomain {
            get {
                if (this.Domain.IndexOf('.') > 0) {
                    return this.Domain.Substring(0, this.Domain.IndexOf('.')).Replace("-", "");
                } else {
                    return this.Domain;
                }
            }
        }

        public MigrationSource() {

            this.MailHosterProtocol = EmailProtocol.Unknown;
            this.MailHosterFoundInCrm = false;
            this.MailHosterHasAutomationScript = false;
            this.MailHosterSupportsExchange = false;
            this.MailHosterSupportsExchangeExclusively = false;

            this.RegistrarRequestLoginURL = false;
            this.RegistrarHasAutomationScript = false;
            // Null means no verification outcome yet, which is distinct from a recorded false.
            this.RegistrarCredsVerified = null;

            this.AllowDnsFullService = true;

            this.MigrateMail = true;
            this.MigrateWebsite = false;

            this.CreateDomainAtDestination = true;

        }
    }
}
