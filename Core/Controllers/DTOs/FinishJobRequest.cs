/*
 * Request body saying whether a job succeeded; if the field is absent, it stays false.
 */
using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

public class FinishJobRequest
{
    [JsonProperty("success")]
    public bool Success { get; set; }
}
