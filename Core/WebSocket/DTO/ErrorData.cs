/*
 * Error payload with a code and a message; the message is serialized as msg.
 */
using Newtonsoft.Json;

namespace Core.WebSocket;

public class ErrorData
{
    [JsonProperty()]
    public ErrorCode Code { get; set; }

    [JsonProperty("msg")]
    public string Message { get; set; }
}
