using System.Collections.Generic;
using System.Linq;

using GALLANIX.Common.Types;

namespace GALLANIX.RALDEZO.Common.Net
{
	public static class CommonLists
	{
		/// <summary>
		/// Lower numbers rank higher; for example "imap" at 1 is preferred over "mx" at 33.
		/// </summary>
		public static Dictionary<string, int> MailServerSubdomainRanking =
			new Dictionary<string, int> {
				{"imap", 1},
				{"pop", 3},
				{"pop3", 5},
				{"mail", 10},
				{"smtp", 15},
				{"post", 15},
				{"relay", 30},
				{"mx", 33},
				{"mx1", 36},
				{"mx2", 39},
				{"email", 150},
				{"nsepop", 200},
				{"nsemail", 300},
				{"nsmail", 1000},
				{"mymail", 1100},
				{"zmail", 1200},
				{"email1", 1500},
				{"email2", 1700},
				{"webmail2", 3000},
				{"webmail", 3100},
				{"webmail3", 5000},
				{"webmail4", 6000},
			};

		/// <summary>
		/// Keeps only entries below 200, so "nsepop" and everything after it are left out.
		/// </summary>
		public static Dictionary<string, int> MailServerSubdomainRankingLimited =
				MailServerSubdomainRanking.Where(kv => kv.Value < 200).ToDictionary(kv => kv.Key, kv => kv.Value);

		/// <summary>
		/// Host prefixes to try per port; an empty string means the bare domain.
		/// </summary>
		public static Dictionary<int, string[]> CommonMailPortsSubdomains =
			new Dictionary<int, string[]> {
				{ 993, new[] { "", "mail.", "imap.", "mail2." } },
				{ 995, new[] { "", "mail.", "pop.", "pop3.", "pop8." } },

				{ 465, new[] { "mail.", "post." } },
				{ 585, new[] { "mail.", "post." } },
				{ 587, new[] { "mail.", "post." } },
				{ 2525,new[] { "mail." } },

				{ 25,  new[] { "" } },
			};

		public static Dictionary<int, string> CommonMailPortsSchemes =  // this dictionary does not include SmtpPorts (ports sending only mail with authentication)
			new Dictionary<int, string> {
				{80,  "http://" },
				{81,  "http://" },
				{2082,"http://" },
				{8080,"http://" },
				{8888,"http://" },
				{443, "https://"},
				{2096,"https://"},
				{2083,"https://"},
				{8010,"https://"},
		    };

		/// <summary>
		/// Default ports for each scheme, matching the 80 and 443 entries above.
		/// </summary>
		public static Dictionary<string, int> CommonMailSchemesPorts =
				new Dictionary<string, int>(2) {
					{ "http://", 80 },
					{ "https://", 443 },
				};

		/// <summary>
		/// Lower numbers rank higher, so 993 is tried before 995 and 443 comes last.
		/// </summary>
		public static Dictionary<int, int> MailPortRanking =
				new Dictionary<int, int> {
					{ 993, 10 },
					{ 995, 12 },
					{ 465, 30 },
					{ 587, 32 },
					{ 1143, 50 },
					{ 1335, 52 },
					{ 2525, 55 },
					{ 110, 60 },
					{ 358, 62 },
					{ 117, 80 },
					{ 143, 100 },
					{ 585, 120 },
					{ 25, 140 },
					{ 773, 150 },
					{  80, 200 },
					{  81, 900 },
					{ 2082, 1100 },
					{ 8080, 1300 },
					{ 8888, 1500 },
					{ 8014, 1600 },
					{ 8010, 1700 },
					{ 8042, 2000 },
					{ 443, 2200 },
					{ 2096, 2400 },
					{ 2083, 2600 },
				};

		public static Dictionary<string, EmailProtocol[]> CommonMailSchemesProtocols =
				new Dictionary<string, EmailProtocol[]>
				{
					{ MailServerPortType.PopExternalScheme, new[] { EmailProtocol.Pop } },
					{ MailServerPortType.ImapExternalScheme, new[] { EmailProtocol.Imap } },
					{ MailServerPortType.SmtpExternalScheme, new[] { EmailProtocol.Smtp } },
				};

		/// <summary>
		/// Lower is preferred: IMAP first, then POP3, SMTP and unknown.
		/// </summary>
		public static Dictionary<EmailProtocol, int> MailProtocolRanking =
				new Dictionary<EmailProtocol, int> {
					{EmailProtocol.Imap, 1},
					{EmailProtocol.Pop, 3},
					{EmailProtocol.Smtp, 5},
					{EmailProtocol.Unknown, 15},
				};

		public static HashSet<string> ImapSubdomainDepriorityList =
			new HashSet<string> { "imap-sni-encrypted.domainz.org", "hostedom.net" };

		public static HashSet<string> UriProtocolPrefixPriorityList =
				new HashSet<string>(new[]
				{
					MailServerPortType.ExchangeOnlineExternal,
					MailServerPortType.ImapExternal,
					MailServerPortType.PopExternal,
				});
	}
}
