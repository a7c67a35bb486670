/*
 * Unsubscribe payload that names the subscription by its numeric id.
 */
using Newtonsoft.Json;

namespace Core.WebSocket;

public class UnsubscribeData
{
    [JsonProperty()]
    public int Id { get; set; }
}
