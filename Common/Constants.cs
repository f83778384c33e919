/*
 * Holds product-wide constants: a minimum OS version and groups of integer codes for MAPI profile
 * properties, RPC-over-HTTP settings, provider kinds, status and service flags, and address-entry
 * open flags. Other code only reads these static fields; the classes hold no behaviour or instance
 * state. Most values are written as hex strings and turned into integers by Int32.Parse with
 * NumberStyles.HexNumber when the class is first used, so "20" means 32, not twenty.
 */
using System;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Globalization;

namespace Common
{
    /// <summary>
    /// Class that defines product constants
    /// </summary>
    public static class Constants
    {

        #region constants

        /// <summary>
        /// Defines the minimum OS version.
        /// </summary>
        public static System.Version MIN_OS_VERSION = new System.Version("5.1"); //XP 32-bit
        #endregion constants

        #region MAPI property mappings
        /// <summary>
        /// Values are filled in by the type initializer rather than at compile time, so they are
        /// not const and cannot be used in switch case labels or attribute arguments.
        /// </summary>
        public class RedemptionPropertyTags
        {
            #region Redemption Property Tags
            // PR_... tags
            public static Int32 PR_PROFILE_UNRESOLVED_NAME = Int32.Parse("07001E", NumberStyles.HexNumber);
            /// <summary>
            /// The whole string is parsed as one hex number, so "08001E" becomes 0x08001E, i.e.
            /// 8*65536 + 30 = 524318.
            /// </summary>
            public static Int32 PR_PROFILE_UNRESOLVED_SERVER = Int32.Parse("08001E", NumberStyles.HexNumber);
            public static Int32 PR_PROFILE_CONFIG_FLAGS = Int32.Parse("32000B", NumberStyles.HexNumber);
            public static Int32 PR_ROH_FLAGS = Int32.Parse("230003", NumberStyles.HexNumber);
            public static Int32 PR_ROH_PROXY_SERVER = Int32.Parse("22001F", NumberStyles.HexNumber);
            public static Int32 PR_ROH_PROXY_PRINCIPAL_NAME = Int32.Parse("25001F", NumberStyles.HexNumber);
            public static Int32 PR_ROH_PROXY_AUTH_SCHEME = Int32.Parse("270003", NumberStyles.HexNumber);

            // CONFIG_OST_CACHE_PRIVATE
            public static Int32 CONFIG_OST_CACHE_PRIVATE = Int32.Parse("180", NumberStyles.HexNumber);

            // ROHAUTH_... tags
            public static Int32 ROHAUTH_BASIC = Int32.Parse("1", NumberStyles.HexNumber);
            /// <summary>
            /// These match the RPC_C_HTTP_AUTHN_SCHEME_ pair below (basic 1, NTLM 2), so a value
            /// from one group compares equal to its namesake in the other.
            /// </summary>
            public static Int32 ROHAUTH_NTLM = Int32.Parse("2", NumberStyles.HexNumber);

            // RPC_C_AUTHN_... tags
            public static Int32 RPC_C_AUTHN_NONE = 0;
            /// <summary>
            /// RPC_C_AUTHN_NONE is a plain decimal literal; hex "9" also parses to 9, since single
            /// hex digits below A equal their decimal value.
            /// </summary>
            public static Int32 RPC_C_AUTHN_GSS_NEGOTIATE = Int32.Parse("9", NumberStyles.HexNumber);


            // RPC_C_HTTP_AUTHN_SCHEME_...
            public static Int32 RPC_C_HTTP_AUTHN_SCHEME_NTLM = Int32.Parse("2", NumberStyles.HexNumber);
            public static Int32 RPC_C_HTTP_AUTHN_SCHEME_BASIC = Int32.Parse("1", NumberStyles.HexNumber);

            // ROHFLAGS_... tags
            public static Int32 ROHFLAGS_USE_ROH = Int32.Parse("1", NumberStyles.HexNumber);
            /// <summary>
            /// Each ROHFLAGS_ value is one bit, so they combine with bitwise OR, e.g. USE_ROH |
            /// SSL_ONLY | MUTUAL_AUTH = 1|2|4 = 7, and one is tested with (flags &amp;
            /// ROHFLAGS_SSL_ONLY) != 0.
            /// </summary>
            public static Int32 ROHFLAGS_SSL_ONLY = Int32.Parse("2", NumberStyles.HexNumber);
            public static Int32 ROHFLAGS_MUTUAL_AUTH = Int32.Parse("4", NumberStyles.HexNumber);
            public static Int32 ROHFLAGS_HTTP_FIRST_ON_FAST = Int32.Parse("8", NumberStyles.HexNumber);
            /// <summary>
            /// "20" is hex and gives 32; the bit for 16 is not used in this group.
            /// </summary>
            public static Int32 ROHFLAGS_HTTP_FIRST_ON_SLOW = Int32.Parse("20", NumberStyles.HexNumber);

            // MAPI_... tags
            public static Int32 MAPI_STORE_PROVIDER = 33;
            /// <summary>
            /// The MAPI_ kinds are consecutive decimal numbers 33 to 40, not bits, so each
            /// identifies one kind and is compared for equality rather than combined.
            /// </summary>
            public static Int32 MAPI_AB = 34;
            public static Int32 MAPI_AB_PROVIDER = 35;
            public static Int32 MAPI_TRANSPORT_PROVIDER = 36;
            public static Int32 MAPI_SPOOLER = 37;
            public static Int32 MAPI_PROFILE_PROVIDER = 38;
            public static Int32 MAPI_SUBSYSTEM = 39;
            public static Int32 MAPI_HOOK_PROVIDER = 40;

            // STATUS_... tags
            public static Int32 STATUS_DEFAULT_OUTBOUND = Int32.Parse("1", NumberStyles.HexNumber);
            /// <summary>
            /// The STATUS_ and HOOK_ values each take one distinct bit from 1 up to 0x2000 (8192),
            /// so any set of them can be ORed into one mask without overlap.
            /// </summary>
            public static Int32 STATUS_DEFAULT_STORE = Int32.Parse("2", NumberStyles.HexNumber);
            public static Int32 STATUS_PRIMARY_IDENTITY = Int32.Parse("4", NumberStyles.HexNumber);
            public static Int32 STATUS_SIMPLE_STORE = Int32.Parse("8", NumberStyles.HexNumber);
            public static Int32 STATUS_XP_PREFER_LAST = Int32.Parse("10", NumberStyles.HexNumber);
            public static Int32 STATUS_NO_PRIMARY_IDENTITY = Int32.Parse("20", NumberStyles.HexNumber);
            public static Int32 STATUS_NO_DEFAULT_STORE = Int32.Parse("40", NumberStyles.HexNumber);
            public static Int32 STATUS_TEMP_SECTION = Int32.Parse("80", NumberStyles.HexNumber);
            public static Int32 STATUS_OWN_STORE = Int32.Parse("100", NumberStyles.HexNumber);
            public static Int32 HOOK_INBOUND = Int32.Parse("200", NumberStyles.HexNumber);
            public static Int32 HOOK_OUTBOUND = Int32.Parse("400", NumberStyles.HexNumber);
            public static Int32 STATUS_NEED_IPM_TREE = Int32.Parse("800", NumberStyles.HexNumber);
            public static Int32 STATUS_PRIMARY_STORE = Int32.Parse("1000", NumberStyles.HexNumber);
            public static Int32 STATUS_SECONDARY_STORE = Int32.Parse("2000", NumberStyles.HexNumber);


            // SERVICE_... tags
            public static Int32 SERVICE_DEFAULT_STORE = Int32.Parse("1", NumberStyles.HexNumber);
            /// <summary>
            /// SERVICE_ flags are also single bits (1, 2, 4, 8, 32) and combine the same way.
            /// </summary>
            public static Int32 SERVICE_SINGLE_COPY = Int32.Parse("2", NumberStyles.HexNumber);
            public static Int32 SERVICE_CREATE_WITH_STORE = Int32.Parse("4", NumberStyles.HexNumber);
            public static Int32 SERVICE_PRIMARY_IDENTITY = Int32.Parse("8", NumberStyles.HexNumber);
            public static Int32 SERVICE_NO_PRIMARY_IDENTITY = Int32.Parse("20", NumberStyles.HexNumber);

            #endregion Redemption Property Tags
        }

        /// <summary>
        /// Single-bit values that can be ORed together, e.g. MAPI_BEST_ACCESS | MAPI_NO_CACHE =
        /// 0x10 | 0x200 = 0x210 = 528.
        /// </summary>
        public class ADDRESS_ENTRY
        {
            // OpenEntry open flags
            public static Int32 MAPI_BEST_ACCESS = Int32.Parse("10", NumberStyles.HexNumber);
            public static Int32 MAPI_MODIFY = Int32.Parse("1", NumberStyles.HexNumber);
            public static Int32 MAPI_NO_CACHE = Int32.Parse("200", NumberStyles.HexNumber);
        }

        #endregion MAPI property mappings
    }
}
