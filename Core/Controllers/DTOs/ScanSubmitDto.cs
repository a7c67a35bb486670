/*
 * Describes a submitted scan. ScanController fills it from the form's JSON, then replaces Files
 * with the uploads it saved.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

public class ScanSubmitDto
{
    [JsonProperty("profile")]
    public ScanProfileDto Profile { get; set; }

    [JsonProperty("files")]
    public List<ScanFileDto> Files { get; set; }

    [JsonProperty("userId")]
    public int UserId { get; set; }

    [JsonProperty("terminalId")]
    public string TerminalId { get; set; }

    [JsonProperty("projectId")]
    public int? ProjectId { get; set; }
}
