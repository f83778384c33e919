/*
 * Data shape for an OAuth 2.0 token endpoint's JSON reply, mapping its snake_case fields onto
 * properties through Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace GALLANIX.RALDEZO.Common.Security.OAuth
{
    public class OAuth2TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// Access token lifetime in seconds, as in OAuth 2.0; if the field is absent, the property
        /// stays 0.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }
}
