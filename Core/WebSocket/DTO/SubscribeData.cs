/*
 * Subscription payload with an auth token, a topic and filters. Each filter is serialized as
 * param, op and value.
 */
using Newtonsoft.Json;

namespace Core.WebSocket;

public class SubscribeData
{
    [JsonProperty()]
    public string AuthToken { get; set; }

    [JsonProperty()]
    public string Topic { get; set; }

    [JsonProperty()]
    public SubscribeFilter[] Filter { get; set; }
}

public class SubscribeFilter
{
    public SubscribeFilter(string parameter, object value)
    {
        Parameter = parameter;
        Value = value;
    }

    [JsonProperty("param")]
    public string Parameter { get; }

    /// <summary>
    /// Fixed at "=", because no constructor or setter changes it.
    /// </summary>
    [JsonProperty("op")]
    public string Operator { get; } = "=";

    [JsonProperty()]
    public object Value { get; }
}
