/*
 * Outcome of an action, telling a plain Error apart from a RetryableError.
 */
namespace GALLANIX.Common.Types.MaaS
{
	public enum ActionResultType
	{
		Success = 0,
		Canceled = 1,
		Error = 2,
		RetryableError = 3,
	}
}
