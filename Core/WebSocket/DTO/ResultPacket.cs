/*
 * Server-sent packet that pairs an opcode with untyped data serialized as it is.
 */
using Newtonsoft.Json;

namespace Core.WebSocket;

public class ResultPacket
{
    [JsonProperty("opcode")]
    public ServerSentPackageOpCode OpCode { get; set; }

    [JsonProperty()]
    public object Data { get; set; }
}
