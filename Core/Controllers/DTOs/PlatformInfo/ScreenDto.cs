/*
 * Screen size and density reported by a terminal. Every value is nullable and dropped from the
 * JSON when unset.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs.PlatformInfo;

public class ScreenDto
{
    [JsonProperty("width", NullValueHandling = NullValueHandling.Ignore)]
    public int? Width { get; set; }

    [JsonProperty("height", NullValueHandling = NullValueHandling.Ignore)]
    public int? Height { get; set; }

    /// <summary>
    /// Effective sizes are stored separately from the raw sizes; nothing here derives one from the
    /// other.
    /// </summary>
    [JsonProperty("effectiveWidth", NullValueHandling = NullValueHandling.Ignore)]
    public int? EffectiveWidth { get; set; }

    [JsonProperty("effectiveHeight", NullValueHandling = NullValueHandling.Ignore)]
    public int? EffectiveHeight { get; set; }

    [JsonProperty("dpi", NullValueHandling = NullValueHandling.Ignore)]
    public int? Dpi { get; set; }
}
