/*
 * Scan settings: field values keyed by field id, the ids of private fields, and the output format.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

public class ScanProfileDto
{
    [JsonProperty("fields")]
    public Dictionary<int, dynamic> Fields { get; set; }
    [JsonProperty("privates")]
    public List<int> Privates { get; set; }
    [JsonProperty("format")] 
    public string Format { get; set; }
}
