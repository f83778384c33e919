using System;

namespace GALLANIX.RALDEZO.CRM.Auditing
{
	/// <summary>
	/// Names the audited action and who performed it.
	/// </summary>
	public interface IAuditContext
	{
		String Action   { get; }
		String ActionBy { get; }
	}
}
