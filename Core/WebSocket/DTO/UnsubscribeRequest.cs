/*
 * Client packet whose opcode is fixed to Unsubscribe; the constructor rejects a null payload, so
 * Data is never null once built.
 */
using System;
using Newtonsoft.Json;

namespace Core.WebSocket;

public class UnsubscribeRequest
{
    public UnsubscribeRequest(UnsubscribeData data)
    {
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    [JsonProperty("opcode")]
    public ClientSentPacketOpCode OpCode { get; } = ClientSentPacketOpCode.Unsubscribe;

    [JsonProperty()]
    public UnsubscribeData Data { get; }
}
