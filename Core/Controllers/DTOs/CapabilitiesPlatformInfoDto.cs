/*
 * Pairs capabilities with platform info held as an untyped JSON token, so any shape is accepted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.Controllers.DTOs;

public class CapabilitiesPlatformInfoDto
{
    [JsonProperty("capabilities")]
    public CapabilitiesDto Capabilities { get; set; }
    
    [JsonProperty("platformInfo")]
    public JToken PlatformInfo { get; set; }
}
