// Plain stand-in of Outlook's interop (Microsoft.Office.Interop.Outlook) for this machine, written from
// the project's callers: the running Outlook, logged on to the default profile of the Redemption
// stand-in's files (OUTLOOK_STANDIN_ROOT), whose MAPI session a Redemption session can share.
using System.Runtime.InteropServices;
using Redemption;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
    }

    [Guid("0006F03A-0000-0000-C000-000000000046")]
    [ProgId("Outlook.Application")]
    public class Application
    {
        public NameSpace Session { get; } = new NameSpace();
    }

    public class NameSpace
    {
        private readonly string _profileName = OutlookData.DefaultProfileName;

        /// <summary>
        /// Outlook's MAPI session: the profile it is logged on to.
        /// </summary>
        public object MAPIOBJECT => _profileName == null
            ? throw new COMException("Outlook has no default profile to log on to", OutlookData.MAPI_E_LOGON_FAILED)
            : new MapiSessionObject { ProfileName = _profileName };
    }
}
