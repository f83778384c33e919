/*
 * Plain data holder for one backup accounting payment, with no logic of its own. It links the
 * backup service, sales order and partner by ID, plus an optional CRM payment ID. It also carries
 * status, transaction type, charge date, service month, currency, and both an amount and a signed
 * amount.
 */
using System;

namespace GALLANIX.Common.Types.Accounting
{
    public class BackupPayment
    {
        public int BackupAccountingRecordId { get; set; }

        public Guid BackupServiceId { get; set; }

        public Guid SalesOrderId { get; set; }

        public Guid PartnerId { get; set; }

        public Guid? CrmPaymentId { get; set; }

        public BackupPaymentStatus Status { get; set; }

        public BackupPaymentTransactionType TransactionType { get; set; }

        public DateTime ChargeDate { get; set; }

        public DateTime ServiceMonth { get; set; }

        public string CurrencyCode { get; set; }

        public decimal Amount { get; set; }

        public decimal SignedAmount { get; set; }

        public string Notes { get; set; }
    }
}
