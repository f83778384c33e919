using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Stores the Office 365 password in the Windows credential manager under the names Outlook
    /// looks for, so a new profile signs in without asking.
    /// </summary>
    public class ClientCredManager
    {
        private const int CredTypeGeneric = 1;
        private const int CredTypeDomainPassword = 2;
        private const int CredPersistLocalMachine = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref Credential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// The host Outlook connects to for a mailbox of the Office 365 cloud the autodiscover
        /// endpoint belongs to (the German cloud for a .de endpoint).
        /// </summary>
        public static string Office365Home(string autodiscoverEndpoint)
        {
            return IsGermanCloud(autodiscoverEndpoint) ? "outlook.office.de" : "outlook.office365.com";
        }

        /// <summary>
        /// The tenant domains of that cloud, as a credential target matching all of them.
        /// </summary>
        public static string OnmicrosoftAddress(string autodiscoverEndpoint)
        {
            return IsGermanCloud(autodiscoverEndpoint) ? "*.onmicrosoft.de" : "*.onmicrosoft.com";
        }

        private static bool IsGermanCloud(string autodiscoverEndpoint)
        {
            Uri uri;
            var host = Uri.TryCreate(autodiscoverEndpoint ?? string.Empty, UriKind.Absolute, out uri) ? uri.Host : autodiscoverEndpoint ?? string.Empty;
            return host.EndsWith(".de", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the email address and password for the Office 365 hosts and for Outlook's own
        /// entry of that version. Existing entries stay unless writeover is set. Never throws:
        /// false with the reason when a credential could not be written.
        /// </summary>
        public bool SafeSetEmailCredentials(string emailAddress, string autodiscoverEndpoint, string password, string outlookMajorVersion, bool writeover, ref string reason)
        {
            try
            {
                SetCredential(Office365Home(autodiscoverEndpoint), CredTypeDomainPassword, emailAddress, password, writeover);
                SetCredential(OnmicrosoftAddress(autodiscoverEndpoint), CredTypeDomainPassword, emailAddress, password, writeover);
                SetCredential(string.Format("MicrosoftOffice{0}_Data:SSPI:{1}", outlookMajorVersion, emailAddress), CredTypeGeneric, emailAddress, password, writeover);
                return true;
            }
            catch (Exception ex)
            {
                reason = string.Format("Could not store the credentials of '{0}': {1}", emailAddress, ex.Message);
                ClientAppLogging.Log(reason, TraceEventType.Error);
                return false;
            }
        }

        private static void SetCredential(string target, int type, string userName, string password, bool writeover)
        {
            IntPtr existing;
            if (!writeover && CredRead(target, type, 0, out existing))
            {
                CredFree(existing);
                ClientAppLogging.Log(string.Format("Credential '{0}' kept", target), TraceEventType.Verbose);
                return;
            }

            var blob = Encoding.Unicode.GetBytes(password);
            var credential = new Credential
            {
                Type = type,
                TargetName = target,
                UserName = userName,
                CredentialBlobSize = blob.Length,
                CredentialBlob = Marshal.AllocHGlobal(blob.Length),
                Persist = CredPersistLocalMachine
            };
            try
            {
                Marshal.Copy(blob, 0, credential.CredentialBlob, blob.Length);
                if (!CredWrite(ref credential, 0))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                ClientAppLogging.Log(string.Format("Credential '{0}' written", target), TraceEventType.Verbose);
            }
            finally
            {
                Marshal.FreeHGlobal(credential.CredentialBlob);
            }
        }
    }
}
