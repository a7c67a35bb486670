/*
 * Name and version pair used for platform and browser; either one is omitted from JSON when null.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs.PlatformInfo;

public class NamedVersionDto
{
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    public string Name { get; set; }
    
    [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
    public string? Version { get; set; }
}
