/*
 * Token login request with snake_case JSON names; expires_in is kept as text, not as a number.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

public class ExternalLoginRequestDto
{
    [JsonProperty("reference_token")]
    public string ReferenceToken { get; set; }

    [JsonProperty("token_type")]
    public string TokenType { get; set; }

    [JsonProperty("expires_in")]
    public string ExpiresIn { get; set; }
}
