/*
 * Outcome of a backup payment; no member is 0, so default(BackupPaymentStatus) matches none.
 */
namespace GALLANIX.Common.Types.Accounting
{
	public enum BackupPaymentStatus
	{
		Approved = 1,
		Declined = 2,
		Error = 3
	}
}
