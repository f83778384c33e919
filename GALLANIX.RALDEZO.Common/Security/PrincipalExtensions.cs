/*
 * Reads claims from a principal without the caller casting to ClaimsPrincipal. Each helper returns
 * null or false when the principal is null, is not a ClaimsPrincipal, or has no claim whose type
 * matches exactly (ordinal, case-sensitive).
 */
using System;
using System.Security.Claims;
using System.Security.Principal;

namespace GALLANIX.RALDEZO.Common.Security
{
	public static class PrincipalExtensions
	{
		public static Guid? GetClaimValueGuid(this IPrincipal principal, string claimToGet)
		{
			Guid value;
			var principal2 = principal as ClaimsPrincipal;

			// Only the first claim of the type is parsed, and a value that is not a Guid gives
			// null instead of throwing; for example "abc" yields null.
			if (principal2 != null && principal2.HasClaim(x => x.Type.Equals(claimToGet)) && Guid.TryParse(principal2.FindFirst(claimToGet).Value, out value))
			{
				return value;
			}

			return null;
		}

		public static string GetClaimValue(this IPrincipal principal, string claimToGet)
		{
			var principal2 = principal as ClaimsPrincipal;

			if (principal2 != null && principal2.HasClaim(x => x.Type.Equals(claimToGet)))
			{
				return principal2.FindFirst(claimToGet).Value;
			}

			return null;
		}


		public static bool HasClaim(this IPrincipal principal, string claimToCheck)
		{
			var principal2 = principal as ClaimsPrincipal;

			return principal2 != null && principal2.HasClaim(x => x.Type.Equals(claimToCheck));
		}
	}
}
