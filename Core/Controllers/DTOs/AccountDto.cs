using Newtonsoft.Json;

namespace Core.Controllers.DTOs;

public class AccountDto
{
    [JsonProperty("account")] public string? Account { get; set; }

    [JsonProperty("sessionId")] public string? SessionId { get; set; }
}
