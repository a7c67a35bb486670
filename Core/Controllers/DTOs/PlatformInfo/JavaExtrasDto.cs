/*
 * Optional platform extras: Android release and SDK, Java version, firmware version, and memory
 * size in bytes. Any value left null is omitted from the serialized JSON, so a reader must not
 * expect every key to be present.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs.PlatformInfo;

public class JavaExtrasDto
{
    [JsonProperty("androidRelease", NullValueHandling = NullValueHandling.Ignore)]
    public string AndroidRelease { get; set; }
    
    [JsonProperty("androidSdk", NullValueHandling = NullValueHandling.Ignore)]
    public string AndroidSdk { get; set; }
    
    [JsonProperty("javaVersion", NullValueHandling = NullValueHandling.Ignore)]
    public string JavaVersion { get; set; }
    
    [JsonProperty("firmwareVersion", NullValueHandling = NullValueHandling.Ignore)]
    public string FirmwareVersion { get; set; }
    
    [JsonProperty("memorySizeBytes", NullValueHandling = NullValueHandling.Ignore)]
    public long? MemorySizeBytes { get; set; }
}
