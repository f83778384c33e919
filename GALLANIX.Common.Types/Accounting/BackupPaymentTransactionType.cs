namespace GALLANIX.Common.Types.Accounting
{
	public enum BackupPaymentTransactionType
	{
		/// <summary>
		/// No zero member; values start at 1.
		/// </summary>
		AuthOnly = 1,
		AuthCapture = 2,
		CaptureOnly = 3,
		Credit = 4,
		Void = 5,
		Refund = 6,
		// no xml for invoiced yet so don't know that it is really
		Invoiced = 7,
		CreditNote = 8
	}
}
