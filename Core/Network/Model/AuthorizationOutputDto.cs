/*
 * Holds a token response; Newtonsoft matches names case-insensitively when reading, so lowercase
 * access_token also fills AccessToken.
 */
using Newtonsoft.Json;

namespace Core.Network.Model
{
    public class AuthorizationOutputDto
    {
        [JsonProperty("Access_Token")]
        public string AccessToken { get; set; }
        [JsonProperty("Token_Type")]
        public string TokenType { get; set; }
        [JsonProperty("Expires_In")]
        public int ExpiresIn { get; set; }
        public string Scope { get; set; }
    }
}
