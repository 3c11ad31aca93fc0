/*
 * JSON body of a token response, with its snake_case keys mapped to properties.
 */
using Newtonsoft.Json;

namespace EvnoLio
{
    internal class CognitoAccessToken
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// A count of seconds; SaveAccessToken subtracts 300 before storing the expiry.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("id_token")]
        public string IdToken { get; set; }
    }
}
