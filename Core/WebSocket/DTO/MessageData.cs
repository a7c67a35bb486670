/*
 * Message payload with an id, a topic and parameters kept as raw JSON for the receiver to read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.WebSocket;

public class MessageData
{
    [JsonProperty()]
    public int Id { get; set; }
    [JsonProperty()]
    public string Topic { get; set; }
    [JsonProperty()]
    public JContainer Params { get; set; }
}
