/*
 * Carries the fields of a token request, serialized under the snake_case names scope, client_id,
 * client_secret and grant_type.
 */
using Newtonsoft.Json;

namespace Core.Network.Model
{
    public class AuthorizationInputDto
    {
        [JsonProperty("scope")]
        public string Scope { get; set; }
        [JsonProperty("client_id")]
        public string ClientId { get; set; }
        [JsonProperty("client_secret")]
        public string Secret { get; set; }
        [JsonProperty("grant_type")]
        public string GrantType { get; set; }
    }
}
