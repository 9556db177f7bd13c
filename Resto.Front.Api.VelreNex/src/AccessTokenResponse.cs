/*
 * Holds the JSON returned by a token request: access token with its type, lifetime and user name,
 * issue and expiry times, and the error fields.
 */
using System;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex
{
    public class AccessTokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("token_type")]
        public string TokenType { get; set; }
        [JsonProperty("expires_in")]
        public long ExpiresIn { get; set; }
        [JsonProperty("userName")]
        public string UserName { get; set; }
        /// <summary>
        /// These keys begin with a dot, so they need explicit names; both parse into DateTimeOffset
        /// and keep any offset given.
        /// </summary>
        [JsonProperty(".issued")]
        public DateTimeOffset Issued { get; set; }
        [JsonProperty(".expires")]
        public DateTimeOffset Expires { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }
    }
}
