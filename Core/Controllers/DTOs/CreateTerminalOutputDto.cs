/*
 * Result of creating a terminal: its log lines plus its capabilities.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

public class CreateTerminalOutputDto
{
    [JsonProperty("log")]
    public List<string> Log { get; set; }
    
    [JsonProperty("capabilities")]
    public CapabilitiesDto Capabilities { get; set; }
}
