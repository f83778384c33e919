/*
 * Defines claim type names as shared constants for reading and writing claims. The client_
 * prefixed names and the unprefixed user names (email, partnerid, contactid, portal_role) are
 * separate claim types.
 */
namespace GALLANIX.RALDEZO.Common.Security
{
	public class ClaimConsts
	{
		public const string CLAIM_PARTNERID = "client_partnerid";
		public const string CLAIM_CONTACTID = "client_contactid";
		public const string CLAIM_USERNAME = "client_username";
		public const string CLAIM_DISTIBUTORID = "client_distributorid";
		public const string CLAIM_BRAVOTRO_INTERNAL = "client_bravotro_internal";

		public const string CLAIM_USER_EMAIL = "email";
		public const string CLAIM_USER_PARTNERID = "partnerid";
		public const string CLAIM_USER_CONTACTID = "contactid";
		public const string CLAIM_USER_PARTNER_PORTAL_ROLE = "portal_role";
	}
}
