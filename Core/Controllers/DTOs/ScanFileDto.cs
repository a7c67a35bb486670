/*
 * Original name of an uploaded file and the file URL where it was stored.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

public class ScanFileDto
{
    [JsonProperty("filename")]
    public string Filename { get; set; }
    [JsonProperty("fullpath")] 
    public string Fullpath { get; set; }
}
