/*
 * Structured platform description: a format version number, the platform, and optional browser,
 * screen and extras.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs.PlatformInfo;

public class PlatformInfoDto
{
    /// <summary>
    /// Version and platform are written even when null, unlike the three fields below, which are
    /// omitted when null.
    /// </summary>
    [JsonProperty("version")]
    public int? Version { get; set; }
    
    [JsonProperty("platform")]
    public NamedVersionDto Platform { get; set; }
    
    [JsonProperty("browser", NullValueHandling = NullValueHandling.Ignore)]
    public NamedVersionDto Browser { get; set; }
    
    [JsonProperty("screen", NullValueHandling = NullValueHandling.Ignore)]
    public ScreenDto? Screen { get; set; }
    
    [JsonProperty("extras", NullValueHandling = NullValueHandling.Ignore)]
    public JavaExtrasDto Extras { get; set; }
}
