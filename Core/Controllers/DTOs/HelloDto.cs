/*
 * A terminal's introduction: its id, brand, numeric terminal type, IP address, capabilities, and
 * platform info parsed into typed objects rather than held as a raw token.
 */
using Core.Controllers.DTOs.PlatformInfo;
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;
    
public class HelloDto
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("capabilities")]
    public CapabilitiesDto Capabilities { get; set; }

    [JsonProperty("brand")]
    public string Brand { get; set; }

    [JsonProperty("printerTerminalType")]
    public int PrinterTerminalType { get; set; }

    [JsonProperty("ipAddress")]
    public string IpAddress { get; set; }

    [JsonProperty("platformInfo")]
    public PlatformInfoDto PlatformInfo { get; set; }
}
