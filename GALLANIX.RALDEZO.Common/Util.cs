/*
 * Static helpers for a mail-related service. They cover hex and byte-array conversion, a
 * process-independent string hash, flattening exception chains to text, HTTP status detection,
 * host and Exchange/POP/IMAP URL normalisation, byte-size and number formatting, XML and JSON
 * escaping, date parsing, CSV export, truncation, retries, and "&"/"=" parameter strings. The
 * methods are independent except for a few chains. Every GetCTPParmaterValue overload and
 * AddOrUpdateRequestParameter parse through ParseCTPParameters. ToGigabytes and ToMegabytes go
 * through RoundOrSignificantDigits, then ToSignificantDigits. The only shared state is static
 * tables, constants and a compiled regex, and nothing has to be called in any particular order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using GALLANIX.RALDEZO.Common.Logging;
using GALLANIX.Common.Types;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace GALLANIX.RALDEZO.Common
{
	/// <summary>
	/// Has no instance state of its own, and every public member is static, so callers use it
	/// without creating an instance.
	/// </summary>
	public class Util
	{
		/// <summary>
		/// Maps a time-zone abbreviation to its signed hour offset, written as text in the form the
		/// "z" format specifier reads. ParseGatewayDateString swaps a trailing abbreviation for
		/// this text before parsing.
		/// </summary>
		public static Dictionary<string, string> TimeZoneOffsets = new Dictionary<string, string> ()
		{
			{ "AST", "-4" }, { "EST", "-5" }, { "EDT", "-4" },
			{ "CST", "-6" }, { "CDT", "-5" }, { "MST", "-7" },
			{ "MDT", "-6" }, { "PST", "-8" }, { "PDT", "-7" },
			{ "AKST", "-9" }, { "AKDT", "-8" }, { "HAST", "-10" },
			{ "HADT", "-9" }, { "SST", "-11" }, { "SDT", "-10" },
			{ "CHST", "+10" }
		};

		/// <summary>
		/// Maps a three-letter English month abbreviation to its month number, 1 through 12;
		/// lookups are case-sensitive as the dictionary uses the default comparer.
		/// </summary>
		public static Dictionary<string, int> MonthValues = new Dictionary<string, int>() {
			{ "Jan",1 }, { "Feb",2 }, { "Mar",3 },
			{ "Apr",4 }, { "May",5 }, { "Jun",6 },
			{ "Jul",7 }, { "Aug",8 }, { "Sep",9 },
			{ "Oct",10}, { "Nov",11}, { "Dec",12},
		};

		public static readonly int OVERSIZED_MSG_CUTOFF = 48 * 1024 * 1024; // 48MB
		public static readonly int BIG_MESSAGE_CUTOFF = 2 * 1024 * 1024; // 2MB
		/// <summary>
		/// Uses a 12-hour clock with an AM/PM designator, so the time portion formats like
		/// "031505PM" rather than as 24-hour time.
		/// </summary>
		public static readonly string FILENAME_DATE_FORMAT = "yyyyMMdd_hhmmsstt";
		/// <summary>
		/// Logger named after this assembly and this class.
		/// </summary>
		private static readonly ILogger Log =
    		LogManager.GetInstance(typeof(Util).Assembly.GetName().Name, typeof(Util).Name);

		/// <summary>
		/// Base for the binary size units, so 1 KB is 1024 bytes, 1 MB is 1024^2 and 1 GB is
		/// 1024^3.
		/// </summary>
		private const int byteConversion = 1024;
		/// <summary>
		/// Default modulus for GetStableHash, which keeps results between 0 and 99,999,999, at most
		/// eight digits.
		/// </summary>
		private const int HASH_MUST_BE_LESS_THAN = 100000000;

		#region public methods

		#region Bytes to/from strings

		/// <summary>
		/// Writes each byte as two upper-case hex digits with no separator, so {0x0A, 0xFF} becomes
		/// "0AFF"; StringToByteArray reverses it.
		/// </summary>
		public static string ByteArrayToString (byte[] ba)
		{
			StringBuilder hex = new StringBuilder (ba.Length * 2);
			foreach (byte b in ba)
				hex.AppendFormat ("{0:X2}", b);
			return hex.ToString ();
		}

		/// <summary>
		/// Reads the text two characters at a time as base-16, so "0AFF" gives {0x0A, 0xFF}. An odd
		/// length makes the last Substring throw, and a non-hex pair makes Convert.ToByte throw
		/// FormatException.
		/// </summary>
		public static byte[] StringToByteArray (string hex)
		{
			int NumberChars = hex.Length;
			byte[] bytes = new byte[NumberChars / 2];
			for (int i = 0; i < NumberChars; i += 2)
				bytes [i / 2] = Convert.ToByte (hex.Substring (i, 2), 16);
			return bytes;
		}

		/// <summary>
		/// Allocates once at the summed length, then copies each array in turn at a running offset.
		/// Byte order follows the order of the input arrays, and a null element throws.
		/// </summary>
		public static byte[] ConcatenateByteArrays (byte[][] arrays)
		{
			byte[] concatArray = new byte[arrays.Sum (
				(a) => {
					return a.Length;
				}
			)];
			int currentIndex = 0;
			foreach (byte[] array in arrays) {
				Buffer.BlockCopy (array, 0, concatArray, currentIndex, array.Length);
				currentIndex = currentIndex + array.Length;
			}
			return concatArray;
		}

		/// <summary>
		/// Inverse of ConcatenateByteArrays: cuts consecutive pieces of the given lengths from the
		/// front. Lengths summing to more than the source make BlockCopy throw, and bytes beyond
		/// their sum are ignored.
		/// </summary>
		public static byte[][] SliceByteArrays (byte[] concatArray, int[] arrayLengths)
		{
			byte[][] returnArrays = new byte[arrayLengths.Length][];
			int currentIndex = 0;
			for (int i = 0; i < arrayLengths.Length; i++) {
				returnArrays [i] = new byte[arrayLengths [i]];
				Buffer.BlockCopy (concatArray, currentIndex, returnArrays [i], 0, arrayLengths [i]);
				currentIndex += arrayLengths [i];
			}
			return returnArrays;
		}
		#endregion

		#region String/Stream/Exception Manipulation
		/// <summary>
		/// The result depends only on the string's UTF-16 bytes, so unlike string.GetHashCode it is
		/// the same in every process and run.
		/// </summary>
		public static int GetStableHash (string s, int mustBeLessThan = HASH_MUST_BE_LESS_THAN)
		{
			uint hash = 0;
			// Mixes in each byte with add, shift and xor steps; uint arithmetic wraps silently on
			// overflow, which the mixing relies on.
			foreach (byte b in System.Text.Encoding.Unicode.GetBytes (s)) {
				hash += b;
				hash += (hash << 10);
				hash ^= (hash >> 6);
			}
			// Final avalanche steps spread the last bytes' influence across all bits before the
			// modulus.
			hash += (hash << 3);
			hash ^= (hash >> 11);
			hash += (hash << 15);
			// The unsigned hash modulo a positive bound lies in 0 to mustBeLessThan-1, so the int
			// cast cannot go negative; a bound of zero throws DivideByZeroException.
			return (int)(hash % mustBeLessThan);
		}

		/// <summary>
		/// Builds the outer message, then the whole inner chain recursively, and only then this
		/// exception's stack trace, so the outermost trace ends the text.
		/// </summary>
		public static string WalkEx(Exception ex)
		{
			return ex.Message + (ex.InnerException == null ? string.Empty : " " + Environment.NewLine + WalkEx(ex.InnerException)) + (ex.StackTrace == null? "" : " " + ex.StackTrace);
		}

		/// <summary>
		/// Each level prints its type, message, HResult and stack trace; inner exceptions follow
		/// after the separator block, one block per level.
		/// </summary>
		public static string WalkExWithType(Exception ex)
		{
			return String.Format("Type: {0} - Message: {1} -  HResult: {2} - Stack Trace: {3}{4} {5}",
				ex.GetType().FullName, ex.Message, ex.HResult, Environment.NewLine, ex.StackTrace, ex.InnerException == null ? string.Empty : _innerExceptionSeperator + (WalkExWithType(ex.InnerException)));
		}



		/// <summary>
		/// Messages only, one per line, outermost first.
		/// </summary>
		public static string WalkExMessages(Exception ex)
		{
			return ex.Message + (ex.InnerException == null ? string.Empty : Environment.NewLine + WalkExMessages(ex.InnerException));
		}

		/// <summary>
		/// Messages only, joined on one line with "; ", outermost first.
		/// </summary>
		public static string WalkExMessagesOnly (Exception ex)
		{
			return ex.Message + (ex.InnerException == null ? string.Empty : "; " + WalkExMessagesOnly(ex.InnerException));
		}

		/// <summary>
		/// Blank line, a marker line and a newline placed between nested exception blocks in
		/// WalkExWithType.
		/// </summary>
		private static readonly string _innerExceptionSeperator = string.Concat(Environment.NewLine, Environment.NewLine, "--Inner Exception--", Environment.NewLine);

		/// <summary>
		/// Returns an empty string for a null exception or empty Data; otherwise a header followed
		/// by one "\nkey=value" line per entry, using "\n" rather than Environment.NewLine.
		/// </summary>
		public static string FormatExceptionData(Exception ex)
		{
			var strExceptionData = string.Empty;
			if (ex != null && ex.Data != null && ex.Data.Count > 0) {
				strExceptionData += "Exception Data :";
				foreach (DictionaryEntry de in ex.Data) {
					strExceptionData += string.Format("\n{0}={1}", de.Key, de.Value);
				}
			}
			return strExceptionData;
		}

		/// <summary>
		/// URL-encoding turns path separators and other special characters into %xx escapes and
		/// spaces into "+", so the text can sit in a single file name.
		/// </summary>
		public static string ToFSFriendly(string file)
		{
			return HttpUtility.UrlEncode(file);
		}

		/// <summary>
		/// Decodes %xx escapes and turns "+" back into a space, reversing ToFSFriendly.
		/// </summary>
		public static string FromFSFriendly(string file)
		{
			return HttpUtility.UrlDecode(file);
		}

		/// <summary>
		/// Checks wether or not the Exception is caused by an HTTP request for a specific 
		/// HTTP Status Code.  Used in this class for type properties, but also useful in
		/// any code that does HTTP requests and wants a more elegant way to decode or
		/// tune exception handling around properties of the exception or inner exception.
		/// </summary>
		/// <param name="ex">Exception to inspect</param>
		/// <param name="code">HTTP Status to check</param>
		/// <returns>true/false indicating whether or not the exception was caused by an http status</returns>
		public static bool IsHttpError(Exception ex, int code)
		{
			WebException webex;
			// Only a response whose status code equals the requested code matches; a WebException
			// with no response, such as a connection failure, falls through.
			if (ex.TryCast<WebException>(out webex)) {
				if (webex.Response != null && ((int)((HttpWebResponse)webex.Response).StatusCode) == code) {
					return true;
				}
			}

			HttpRequestException hrex;
			if (ex.TryCast<HttpRequestException>(out hrex)) {
				// Matches when the exception's full text contains the code's digits anywhere, for
				// example "404" inside a "404 (Not Found)" message.
				if (hrex.ToString().Contains(code.ToString())) {
					return true;
				}
			}

			if (ex.InnerException != null) {
				// Walks inner exceptions one level per call, so a status wrapped several layers
				// deep is still found.
				return IsHttpError(ex.InnerException, code);	// recurse
			}

			return false;
		}

		#endregion

		#region NetworkUtil
		/// <summary>
		/// Returns false for null or unparsable text as well as for IPv6 addresses.
		/// </summary>
		public static bool IsIPv4(string value)
		{
			IPAddress ip;
			return IPAddress.TryParse(value, out ip) && ip.AddressFamily == AddressFamily.InterNetwork;
		}

		public static bool IsIPv6(string value)
		{
			IPAddress ip;
			return IPAddress.TryParse(value, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;
		}

		//SO catches, sometimes imap and pop values are directly passed in so shouldn't throw an exception.
		public static string GetHostFromRawString(string host)
		{
			try {
				Uri newUri = new Uri(host);
				return newUri.Host;
			} catch {
				try {
					// A bare host such as "mailhost" is not an absolute URI, so a dummy scheme is
					// added to let Uri pick out the host; if that also fails the input is returned
					// unchanged.
					return new Uri("noop://" + host).Host;
				} catch {
					return host;
				}
			}
		}

		public static IEnumerable<string> GetHostFromRawString(IEnumerable<string> hosts)
		{
			// Lazy: each host is converted only when the sequence is enumerated.
			return hosts.Select(h => GetHostFromRawString(h));
		}

		/// <summary>
		/// A case-insensitive suffix test on the whole address, so any address ending in a domain's
		/// text matches, including subdomains. An empty domain list gives false.
		/// </summary>
		public static bool EmailAddressResidesOnOneOfTheseDomains(string sEmail, List<string> domains)
		{
			foreach(var domain in domains) {
				if (sEmail.ToLower().EndsWith(domain.ToLower()))
					return true;
			}
			return false;
		}

		#endregion

		#region Normalization, PathUtils etc
		/// <summary>
		/// Uses the text after the first "@"; an address without one gets a fixed placeholder
		/// container name.
		/// </summary>
		public static string GetContainerNameByEmail(string email)
		{
			if(email.Contains('@')) {
				return GetContainerNameByDomain(email.Substring(email.IndexOf('@') + 1));
			} else {
				return "aaaaa-unknown-domain";
			}
		}
		/// <summary>
		/// Dots become hyphens first; any "--" that results, as from "my-.site.com", is then
		/// written as "-X-", giving "my-X-site-com".
		/// </summary>
		public static string GetContainerNameByDomain(string domain)
		{
     
			return domain.Replace('.', '-').Replace("--", "-X-");
		}

		/// <summary>
		/// Backslash is escaped first so the backslashes added by later replacements are not
		/// doubled again; "a.b*" becomes "a\.b\*".
		/// </summary>
		public static string EscapeRegexSpecialChars(String strToUseInRegex)
		{
			// This function is a place holder at the moment.  If you need to start using vars in 
			// RegEx calls, we need to put in checks to clean the string so that we do not have characters and 
			// combinations of characters that have special meaning in RegEx.  I.e.  * + & etc.
			// RegEx syntax info is here http://msdn.microsoft.com/en-us/library/az24scfc(v=vs.110).aspx
			return strToUseInRegex.Replace("\\", "\\\\")
				.Replace("[", "\\[")
				.Replace("^", "\\^")
				.Replace("$", "\\$")
				.Replace(".", "\\.")
				.Replace("|", "\\|")
				.Replace("?", "\\?")
				.Replace("*", "\\*")
				.Replace("+", "\\+")
				.Replace("(", "\\(")
				.Replace(")", "\\)")
				.Replace("{", "\\{")
				.Replace("}", "\\}");
		}

		public static string ConvertToExchangeWebDavUrl(string sUrl)
		{
			if(sUrl == null)
				return null;

			var sNormalUrl = sUrl.ToLower();

			// If the url ends in a / it will cause a problem with ews
			sNormalUrl = sNormalUrl.TrimEnd(new[] { '/' });
			sNormalUrl = sNormalUrl.TrimEnd(new[] { '\\' });

			// An "/owa" suffix is replaced by "/exchange"; any other path has "/exchange"
			// appended.
			if(!string.IsNullOrEmpty(sNormalUrl) && !sNormalUrl.EndsWith("/exchange")) {
				if(sNormalUrl.EndsWith("/owa")) {
					sNormalUrl = (sNormalUrl.Substring(0, sNormalUrl.Length - "/owa".Length) + "/exchange");
				} else if(sNormalUrl.EndsWith("/owa/")) {
					sNormalUrl = (sNormalUrl.Replace("/owa/", "/exchange"));
				} else if (sNormalUrl.EndsWith("/")) {
					sNormalUrl += ("exchange");
				} else {
					sNormalUrl += ("/exchange");
				}
			}

			if(!string.IsNullOrEmpty(sNormalUrl) && !sNormalUrl.StartsWith("http"))
				sNormalUrl = "https://" + sNormalUrl;
			return sNormalUrl;
		}

		public static string ConvertToExchangeEWSUrl(string sUrl)
		{
			if(sUrl == null)
				return null;
			var sNormalUrl = sUrl.ToLower();
			// If the url ends in a / it will cause a problem with ews
			sNormalUrl = sNormalUrl.TrimEnd('/');
			sNormalUrl = sNormalUrl.TrimEnd(new[] { '\\' });
			if (!string.IsNullOrEmpty(sNormalUrl) && !sNormalUrl.EndsWith("/exchange.asmx")) {
				if (sNormalUrl.EndsWith("/owa")) {
					sNormalUrl = (sNormalUrl.Substring(0, sNormalUrl.Length - "/owa".Length) + "/ews/exchange.asmx");
				} else if (sNormalUrl.EndsWith("/owa/")) {
					sNormalUrl = (sNormalUrl.Replace("/owa/", "/ews/exchange.asmx"));
				} else if (sNormalUrl.EndsWith("/owa/exchange/")) {
					sNormalUrl = (sNormalUrl.Replace("/owa/exchange/", "/ews/exchange.asmx"));
				} else if (sNormalUrl.EndsWith("/owa/exchange")) {
					sNormalUrl = (sNormalUrl.Replace("/owa/exchange", "/ews/exchange.asmx"));
				} else if (sNormalUrl.EndsWith("/exchange/")) {
					sNormalUrl = (sNormalUrl.Replace("/exchange/", "/ews/exchange.asmx"));
				} else if (sNormalUrl.EndsWith("/")) {
					sNormalUrl += ("ews/exchange.asmx");
				} else {
					sNormalUrl += ("/ews/exchange.asmx");
				}
			}

			if (!string.IsNullOrEmpty(sNormalUrl) && !sNormalUrl.StartsWith("http"))
				sNormalUrl = "https://" + sNormalUrl;
			return sNormalUrl;
		}

		public static string ConvertToPopUrl(string sUrl)
		{
			if(sUrl == null)
				return null;
			var sNormalUrl = sUrl.ToLower();
			if(!string.IsNullOrEmpty(sNormalUrl) && !sNormalUrl.StartsWith("pop://"))
				sNormalUrl = "pop://" + sNormalUrl;
			return sNormalUrl;
		}

		public static string ConvertToImapUrl(string sUrl)
		{
			if(sUrl == null)
				return null;
			var sNormalUrl = sUrl.ToLower();
			if(!string.IsNullOrEmpty(sNormalUrl) && !sNormalUrl.StartsWith("imap://"))
				sNormalUrl = "imap://" + sNormalUrl;
			return sNormalUrl;
		}

		public static bool IsValidUri(string sUri)
		{
			return _uriRegex.IsMatch(sUri);
		}

		/// <summary>
		/// Each label is 1 to 63 letters, digits or hyphens, neither starting nor ending with a
		/// hyphen, and the last label is 2 to 6 letters.
		/// </summary>
		static readonly Regex _uriRegex = new Regex("^([a-zA-Z0-9]([a-zA-Z0-9\\-]{0,61}[a-zA-Z0-9])?\\.)+[a-zA-Z]{2,6}$", RegexOptions.Compiled);

		public static string FormatDateTimeForMime(DateTime date)
		{
			// Large Mails reported as spam due to incorrectly formatted date strings.
			// Outlook.com and gmail report as sending the mail as recieved on the created date
			// The file now show the created date.

			try {
				// The format string comes from Rfc822DateTime.
				string dateString = date.ToString(Rfc822DateTime.Rfc822DateTimeFormat);
				var lastIndexOfColon = dateString.LastIndexOf(':');
				// When the text ends in a colon followed by two characters, as in an offset
				// "-05:00", that colon is removed, giving "-0500".
				if (dateString.Length - lastIndexOfColon == 3) {
					dateString = dateString.Remove(lastIndexOfColon, 1);
				}
				return dateString;
			} catch (Exception ex) {
				// Any formatting failure is rethrown with the date in the message and the original
				// as the inner exception.
				throw new Exception("Could not create Rfc822 formatted string for datetime: " + date, ex); 
			}
		}

		#endregion

		#region Byte/String/Date conversions

		public static string ToFriendlySize(int source)
		{
			return ToFriendlySize((long)source);
		}

		/// <summary>
		/// Picks the largest unit the value reaches and rounds to two decimals: 1536 gives "1.5
		/// KB", 3221225472 gives "3 GB", and 500 or any negative value gives "500 Bytes" style
		/// output.
		/// </summary>
		public static string ToFriendlySize(long source)
		{
			double doubleFloat = Convert.ToDouble(source);
			if (doubleFloat >= Math.Pow(byteConversion, 3))
				return Math.Round(doubleFloat / Math.Pow(byteConversion, 3), 2) + " GB";
			else if (doubleFloat >= Math.Pow(byteConversion, 2))
				return Math.Round(doubleFloat / Math.Pow(byteConversion, 2), 2) + " MB"; 
			else if (doubleFloat >= byteConversion)
				return Math.Round(doubleFloat / byteConversion, 2) + " KB";
			else
				return doubleFloat + " Bytes";
		}

		/// <summary>
		/// Values under 1 GB keep two significant digits instead of two decimals: 1234567 bytes is
		/// about 0.00115 GB and comes out as 0.0011 rather than 0.
		/// </summary>
		public static double ToGigabytes(long source)
		{
			return RoundOrSignificantDigits(Convert.ToDouble(source) / Math.Pow(byteConversion, 3), 2);
		}

		public static double ToGigabytes(double bytes)
		{
			return RoundOrSignificantDigits(bytes / Math.Pow(byteConversion, 3), 2);
		}

		public static decimal ToGigabytes(decimal bytes)
		{
			return RoundOrSignificantDigits(bytes / (decimal)Math.Pow(byteConversion, 3), 2);
		}

		public static double ToMegabytes(long source)
		{
			return RoundOrSignificantDigits(Convert.ToDouble(source) / Math.Pow(byteConversion, 2), 2);
		}

		// Used when calling Round is too coarse, but ToSignificantDigits is desired only when source is small enough to warrant it.
		public static decimal RoundOrSignificantDigits(decimal raw, int precision)
		{
			if (raw < decimal.One) {
				return ToSignificantDigits(raw, precision);
			}

			return Math.Round(raw, precision);
		}

		// Used when calling Round is too coarse, but ToSignificantDigits is desired only when source is small enough to warrant it.
		public static double RoundOrSignificantDigits(double raw, int precision)
		{
			if (raw < 1d) {
				return ToSignificantDigits(raw, precision);
			}

			return Math.Round(raw, precision);
		}

		/// <summary>
		/// The zero check is needed because Log10(0) is negative infinity. For 0.0011497 the scale
		/// is 10^(-3+1) = 0.01, and 0.11497 rounded to 2 places times 0.01 gives 0.0011.
		/// </summary>
		public static double ToSignificantDigits(double raw, int sigDigs)
		{
			if (raw == 0) return 0;
			double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(raw))) + 1);
			return scale * Math.Round(raw / scale, sigDigs);
		}

		public static decimal ToSignificantDigits(decimal raw, int sigDigs)
		{
			if (raw == Decimal.Zero) return Decimal.Zero;
			// The scale is computed in double and then cast to decimal, because Math has no Log10
			// for decimal.
			decimal scale = (decimal)Math.Pow(10, Math.Floor(Math.Log10((Double) Math.Abs(raw))) + 1);
			return scale * Math.Round(raw / scale, sigDigs);
		}

		/// <summary>
		/// Trims a string due to compliance with a max length string.
		/// </summary>
		/// <param name="fullString">The string to trim.</param>
		/// <param name="maxLength">The max allowed length.</param>
		/// <returns>A string of length less than or equal to maxLength.</returns>
		public static string CompliantString(string fullString, int maxLength)
		{
			// Null, empty and already-short strings come back unchanged.
			if (string.IsNullOrEmpty(fullString) || fullString.Length <= maxLength) {
				return fullString;
			}

			return fullString.Substring(0, maxLength-1);
		}

		public static string XmlEscape(string unescaped)
		{
			// With no resolver, the document fetches no external DTDs or entities.
			XmlDocument doc = new XmlDocument{
				XmlResolver = null
			};
			XmlElement node = doc.CreateElement("root");
			// Setting InnerText and reading InnerXml makes the DOM escape "&", "<" and ">", so
			// "a<b&c" becomes "a&lt;b&amp;c".
			node.InnerText = unescaped;
			return node.InnerXml;
		}

		public static string XmlUnescape(string escaped)
		{
			XmlDocument doc = new XmlDocument{
				XmlResolver = null
			};
			XmlElement node = doc.CreateElement("root");
			// Parses the input as an XML fragment, so "a&lt;b" becomes "a<b", any element tags are
			// dropped leaving only their text, and malformed markup throws XmlException.
			node.InnerXml = escaped; 
			return node.InnerText;
		}

		[Obsolete]
		public static string UnescapeXML(string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;

			// &amp; is replaced last so "&amp;lt;" yields "&lt;" and not "<".
			return s.Replace("&apos;", "'")
				.Replace("&quot;", "\"")
				.Replace("&gt;", ">")
				.Replace("&lt;", "<")
				.Replace("&amp;", "&");
		}

		/// <summary>
		/// Newtonsoft writes non-ASCII characters unescaped by default. As a result, the last
		/// replacement deletes every character above U+0FFF, including both halves of a surrogate
		/// pair, rather than escaping it.
		/// </summary>
		public static string SerializeToJson(Object obj)
		{
			// Below Regex intentionally ordered- replace single backslash only, then replace any single quotes that are special chars, then replace any chars outside range.

			return Regex.Replace(Regex.Replace(Regex.Replace(JsonConvert.SerializeObject(obj), @"(?<!\\)\\(?!\\)", @"\\", RegexOptions.IgnorePatternWhitespace), "'", @"\'"), @"[^\u0000-\u0FFF]", "");
		}

		public static T DeserializeFromJson<T>(string json)
		{
			return JsonConvert.DeserializeObject<T>(json);
		}


		/// <summary>
		/// "g" is the en-US short date plus short time, hours and minutes with AM/PM, and no
		/// seconds; text that does not match exactly, including null, yields null.
		/// </summary>
		public static DateTime? ParseCRMDateString(string val)
		{
			var provider = new System.Globalization.CultureInfo("en-US");
			DateTime time;
			if(DateTime.TryParseExact(val, "g", provider, System.Globalization.DateTimeStyles.None, out time))
				return time;
			return null;
		}

		private DateTime? ParseGatewayDateString(string datestr)
		{
			var provider = new System.Globalization.CultureInfo("en-US");
			string format = "dd-MMM-yyyy hh:mm:ss tt z";
			DateTime time;
			// The token after the last space is treated as a zone abbreviation; a known one is
			// replaced by its numeric offset so the "z" specifier can read it, while an unknown
			// one is left in place.
			int lastSpaceIndex = datestr.LastIndexOf(' ');
			var offset = datestr.Substring(lastSpaceIndex + 1).ToUpperInvariant();
			string replace = null;
			try {
				replace = TimeZoneOffsets[offset].ToString();
			} catch (KeyNotFoundException) { }
			if (replace != null)
				datestr = datestr.Replace(offset, replace);
			if (DateTime.TryParseExact(datestr, format, provider, System.Globalization.DateTimeStyles.None, out time))
				return time;
			return null;
		}
		#endregion

		#region CSV export, used for usage stats
		public static void CreateCSVFromGenericList<T>(List<T> list, string csvNameWithExt, bool stripCRLF)
		{
			// Null or empty lists return before the file is opened, so no file is created or
			// overwritten.
			if(list == null || list.Count == 0)
				return;

			// Columns come from the first element's runtime type; a fresh instance is built to
			// read the property list, so that type needs a parameterless constructor.
			Type t = list[0].GetType();
			String newLine = Environment.NewLine; //next line

			using (StreamWriter sw = new StreamWriter(csvNameWithExt)) {
				object t1;
				if(t == typeof(string)) {
					t1 = "";
				} else {
					t1 = Activator.CreateInstance(t);
				}
				PropertyInfo[] pros = t1.GetType().GetProperties();
				foreach(PropertyInfo pro in pros) {
					// Header row: upper-case property names, each followed by a comma.
					sw.Write(pro.Name.ToUpper() + ",");
				}
				sw.Write(newLine);
				foreach (T item in list) {
					foreach (PropertyInfo pro in pros) {
						try {
							// Properties are looked up by name on each item's own type, so an item
							// lacking one, or a null item, throws here and the cell is written as
							// "conversion error,".
							object o = item.GetType().GetProperty(pro.Name).GetValue(item, null);
							// Each value is quoted, has its commas replaced by spaces and ends
							// with a comma, so every row ends with a trailing comma; null values
							// become empty.
							string val = "\"" + Convert.ToString(o).Replace(',', ' ') + "\",";
							if (stripCRLF) {
								Regex rgx = new Regex("\r\n$");
								val = rgx.Replace(val, "");
								val = val.Replace(Environment.NewLine, "");
							}
							sw.Write(val);
						} 
						catch { 
							sw.Write("conversion error,"); 
						}
					}
					sw.Write(newLine);
				}
			}
		}

		/// <summary>
		/// Writes one quoted value per line with commas replaced by spaces; a null entry is written
		/// as "conversion error,".
		/// </summary>
		public static void CreateCSVFromStringList(List<string> list, string csvNameWithExt, bool stripCRLF)
		{
			if(list == null || list.Count == 0)
				return;

			String newLine = Environment.NewLine; //next line

			using (StreamWriter sw = new StreamWriter(csvNameWithExt)) {
				foreach(var item in list) {
					try {
						string val = "\"" + item.Replace(',', ' ') + "\",";
						if (stripCRLF) {
							Regex rgx = new Regex("\r\n$");
							val = rgx.Replace(val, "");
							val = val.Replace(Environment.NewLine, "");
						}
						sw.Write(val);
					} 
					catch { 
						sw.Write("conversion error,"); 
					}
					sw.Write(newLine);
				}
			}
		}
		#endregion

		public static string GetUsernamePartOfUsername(string sUsernameIn)
		{
			if(sUsernameIn.Contains('\\'))
				return sUsernameIn.Split('\\')[1];
			return sUsernameIn;
		}

		public static string GetDomainPartOfUsername(string sUsernameIn)
		{
			if(sUsernameIn.Contains('\\'))
				return sUsernameIn.Split('\\')[0];
			return null;
		}

		/// <summary>
		/// The invalid set depends on the platform; on Windows "a:b?.txt" becomes "a-b-.txt".
		/// </summary>
		public static string ReplaceInvalidFilenameChars(string filename)
		{
			foreach (char c in Path.GetInvalidFileNameChars())
				filename = filename.Replace(c, '-');
			return filename;
		}

		public static string GuidToString(Guid guid)
		{
			// Default "D" format: 36 lower-case characters with hyphens.
			return guid.ToString();
		}

		public static string Truncate(string sInputString, int iLength)
		{
			// Returns an empty string, never null, for null input.
			if(string.IsNullOrEmpty(sInputString))
				return string.Empty;

			if(sInputString.Length <= iLength)
				return sInputString;

			return sInputString.Substring(0, iLength);
		}

		public static string TruncateWithElipses(string sInputString, int iLength)
		{
			if(string.IsNullOrEmpty(sInputString))
				return string.Empty;

			if(sInputString.Length <= iLength)
				return sInputString;

			// Below six characters there is no room for meaningful text plus "...", so the string
			// is cut without the ellipsis.
			if(iLength < 6)
				return sInputString.Substring(0, iLength);

			// The three dots count toward the limit: "abcdefghij" with 8 gives "abcde...".
			return sInputString.Substring(0, iLength - 3) + "...";
		}

		public static Encoding GetEncodingOrDefault(string encoding, Encoding defaultEncoding)
		{
			Guard.ArgumentNotNull(defaultEncoding, nameof(defaultEncoding));
			// Any failure, including an unknown name or a null name, falls back to
			// defaultEncoding.
			try {
				return Encoding.GetEncoding(encoding);
			} catch {
				return defaultEncoding;
			}
		}

		//These should throw exceptions if the user is waiting and fail, later these can be cut over to async
		// helps with DRY behavior, less papering over exceptions, explicitly handling transient behavior etc.
		/// <summary>
		/// For handling transient errors.  Any exceptions encountered during any attempt will be thrown.
		/// </summary>
		/// <typeparam name="T">Type of function to execute</typeparam>
		/// <param name="fn">Function to execute until success</param>
		/// <param name="numRetries">Number of times to retry, default 3 times</param>
		/// <param name="canRetry">If specified, a function to return whether or not a retry should be
		/// applied for the given exception.</param>
		/// <returns>Whatever type is expected from the function passed in.</returns>
		public static T WithRetries<T>(Func<T> fn, int numRetries = 3, Func<Exception,bool> canRetry = null) 
		{
			Exception exception = null;
			// numRetries is the total number of attempts, with no delay between them. A value of
			// zero or less never calls fn, and throwing the still-null exception then raises
			// NullReferenceException.
			for (int retry = 0; retry < numRetries; retry++) {
				try {
					return fn();
				} catch (Exception ex) {
					// Without canRetry every exception is retried; with it, the first exception it
					// rejects is rethrown at once with its original stack.
					if (canRetry != null && ! canRetry(ex)) {
						throw;	// no more retries, rethrow the original exception
					}
					exception = ex;
					continue;
				}
			}
			// After the last attempt fails, only the most recent exception is thrown.
			throw exception;
		}

		public static List<KeyValuePair<string, string>> ParseCTPParameters(string sParameters) {
			var list_params = new List<KeyValuePair<string, string>>();
			try {
				if(!string.IsNullOrEmpty(sParameters)) {
					// No URL decoding is done. Duplicate keys are kept in order, and a value's
					// text after a second "=" is dropped, so "a=b=c" gives the pair a, b.
					var arr_params = sParameters.Split('&');
					foreach(string sParam in arr_params) {
						var arrParm = sParam.Split('=');
						// A segment without "=", including the empty segment left by "&&" or a
						// trailing "&", has no second element and throws here.
						var kvpTmp = new KeyValuePair<string, string>(arrParm[0], arrParm[1]);
						list_params.Add(kvpTmp);
					}
				}
			} catch (Exception ex) {
				// Wraps any parse failure with the raw parameter text; empty or null input gives
				// an empty list instead.
				throw new Exception("Invalid CTP Request Parameters: " + sParameters, ex);
			}
			return list_params;
		}
        
		/// <summary>
		/// Key matching is case-insensitive and the first match wins; a missing key or malformed
		/// parameter text gives null.
		/// </summary>
		public static string GetCTPParmaterValue(string sParameters, string sKey) {
			try {
				var listParams = ParseCTPParameters(sParameters);
				if(listParams.Exists(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase))) {
					var kvp = listParams.Find(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase));
					return kvp.Value;
				}
				return null;
			} catch {
				return null;
			}
		}
        
		public static int GetCTPParmaterValue(string sParameters, string sKey, int iDefaultValue) {
			var iRetVal = iDefaultValue;
			try {
				var listParams = ParseCTPParameters(sParameters);
				if(listParams.Exists(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase))) {
					var kvp = listParams.Find(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase));
					int iParsedValue;
					// Commas are stripped before parsing, so "1,000" gives 1000; a missing key,
					// unparsable value or malformed text leaves the default.
					if(int.TryParse(kvp.Value.Replace(",", ""), out iParsedValue)) {
						iRetVal = iParsedValue;
					}
				}
				return iRetVal;
			} catch {
				return iRetVal;
			}
		}
		
		public static Guid GetCTPParmaterValue(string sParameters, string sKey, Guid gDefaultValue) {
			var guidReturnValue = gDefaultValue;
			try {
				var listParams = ParseCTPParameters(sParameters);
				if(listParams.Exists(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase))) {
					var kvp = listParams.Find(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase));
					Guid parsedValue;
					if(Guid.TryParse(kvp.Value, out parsedValue)) {
						guidReturnValue = parsedValue;
					}
				}
				return guidReturnValue;
			} catch {
				return guidReturnValue;
			}
		}
        
		public static bool GetCTPParmaterValue(string sParameters, string sKey, bool bDefaultValue) {
			bool bReturn = bDefaultValue;
			try {
				var listParams = ParseCTPParameters(sParameters);
				if(listParams.Exists(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase))) {
					var kvp = listParams.Find(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase));
					bool bVal;
					// bool.TryParse accepts only "true" or "false" in any case, so "1" or "yes"
					// leave the default.
					if(bool.TryParse(kvp.Value, out bVal)) {
						bReturn = bVal;
					}
				}
				return bReturn;
			} catch {
				return bReturn;
			}
		}

		public static string GetCTPParmaterValue(string sParameters, string sKey, string sDefaultValue) {
			string sReturn = sDefaultValue;
			try {
				var listParams = ParseCTPParameters(sParameters);
				if(listParams.Exists(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase))) {
					// A key that is present returns its value even when empty; only a missing key
					// or malformed text gives the default.
					sReturn = listParams.Find(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase)).Value;
				}
				return sReturn;
			} catch {
				return sReturn;
			}
		}
		
		public static DateTime GetCTPParmaterValue(string sParameters, string sKey, DateTime dtDefaultValue) {
			var dtReturnValue = dtDefaultValue;
			try {
				var listParams = ParseCTPParameters(sParameters);
				if(listParams.Exists(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase))) {
					// Parses with the current culture; if Parse throws, the catch returns the
					// default because the assignment never happened.
					dtReturnValue = DateTime.Parse(listParams.Find(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase)).Value);
				}
				return dtReturnValue;
			} catch {
				return dtReturnValue;
			}
		}

		/// <summary>
		/// Removes every case-insensitive match of the key and appends the new pair at the end with
		/// the caller's casing: "a=1&amp;b=2" with key "A" and value "3" gives "b=2&amp;A=3".
		/// Malformed input throws from ParseCTPParameters.
		/// </summary>
		public static string AddOrUpdateRequestParameter(string sFollowOnRequestParameters, string sKey, string sValue)
		{
			var listParams = ParseCTPParameters(sFollowOnRequestParameters);
			if(listParams.Exists(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase))) {
				listParams.RemoveAll(p => p.Key.Equals(sKey, StringComparison.InvariantCultureIgnoreCase));
			}
			listParams.Add(new KeyValuePair<string, string>(sKey, sValue));
			string sRetVal = "";
			foreach(var param in listParams) {
				// Joining onto an empty first string leaves a leading "&", which the final
				// TrimStart removes.
				sRetVal = string.Join("&", sRetVal, string.Format("{0}={1}", param.Key, param.Value));
			}
			return sRetVal.TrimStart(new char[] { '&' }).TrimEnd(new char[] { '&' });
		}

        #endregion
    }
}
