using GALLANIX.RALDEZO.Common.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;

namespace GALLANIX.RALDEZO.Common.Http
{
	/// <summary>
	/// Session that attaches its NetworkCredential to every request it creates, either as Basic
	/// (sent up front through a credential cache) or NTLM (sent only when the server challenges).
	/// </summary>
	public class AuthenticatedHttpSession : HttpSession
	{

		
		#region Enums
		public enum AuthenticationType { Basic, NTLM };
		#endregion

		#region Properties
		protected NetworkCredential NetCred { get; set; }
		protected CredentialCache CredCache { get; set; }

		/// <summary>
		/// Indicates the type of authentication this HttpSession requires with credentials (Basic or NTLM)
		/// </summary>
		public AuthenticationType AuthType { get; protected set; }
		#endregion

		#region Constructors
		/// <summary>
		/// Defaults to Basic authentication.
		/// </summary>
		public AuthenticatedHttpSession(Uri baseUri, NetworkCredential netCred, bool fakeAgent = false, bool autoRedirect = true) : this(AuthenticationType.Basic, baseUri, netCred, fakeAgent, autoRedirect) { }

		public AuthenticatedHttpSession(AuthenticationType authType, Uri baseUri, NetworkCredential netCred, bool fakeAgent = false, bool autoRedirect = true)
			: base(baseUri, fakeAgent, autoRedirect)
		{
			// Set the authenticated network credentials
			NetCred = netCred;

			// Set the type authentication that we will use to submit the credentials with
			AuthType = authType;
		}
		#endregion

		#region HttpSession Overrides

		public override System.Net.HttpWebRequest CreateRequest(string path, Dictionary<string, string> headers = null, int timeout = 0)
		{
			HttpWebRequest request = base.CreateRequest(path, headers, timeout);

			// With no credential, requests go out unauthenticated whatever AuthType is.
			if (NetCred != null)
			{
				switch (this.AuthType)
				{
					case AuthenticationType.Basic:
						this.SetBasicAuthCredentials(request);
						break;
					case AuthenticationType.NTLM:
						this.SetNTLMCredentials(request);
						break;
				}
			}

			return request;
		}
		#endregion

		#region HttpSession Implementation
		/// <summary>
		/// Use NTLM authentication to request the remote host
		/// </summary>
		/// <param name="request"></param>
		private void SetNTLMCredentials(HttpWebRequest request)
		{
			// Set the authentication level to MutualAuthRequested to use NTLM auth which requires mutual authentication
			request.AuthenticationLevel = AuthenticationLevel.MutualAuthRequested;
			// Do not send credentials before the server challenges for them
			request.PreAuthenticate = false;

			// Set the credentials
			request.Credentials = NetCred;
		}

		// Lock object for initialization of CredCache
		static readonly Object _sLock = new Object();

		/// <summary>
		/// Use Basic authentication to request the remote host
		/// </summary>
		/// <param name="request"></param>
		private void SetBasicAuthCredentials(HttpWebRequest request)
		{
			// Apply doubled-locked singleton to the credential cache
			if (this.CredCache == null)
			{
				// The lock is static, so all sessions share it, but each session still gets its
				// own cache. The cache is built from the first request's host only, and later
				// requests reuse it as it stands.
				lock (_sLock)
				{
					if (this.CredCache == null)
					{
						// Create a credential cache
						this.CredCache = new CredentialCache();

						// Add some credentials for authentication
						Uri uri = new Uri(string.Format("{0}://{1}", request.RequestUri.Scheme, request.RequestUri.Host));
						this.CredCache.Add(uri, "Basic", this.NetCred);
					}
				}
			}

			// Add pre-authentication to request
			request.PreAuthenticate = true;

			// Set the credentials
			request.Credentials = this.CredCache;
		}
		#endregion
	}
}
