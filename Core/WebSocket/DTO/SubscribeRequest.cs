/*
 * Client packet whose opcode is fixed to Subscribe; the constructor throws ArgumentNullException
 * for a null payload.
 */
using System;
using Newtonsoft.Json;

namespace Core.WebSocket;

public class SubscribeRequest
{

    public SubscribeRequest(SubscribeData data)
    {
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }
    
    [JsonProperty("opcode")]
    public ClientSentPacketOpCode OpCode { get; } = ClientSentPacketOpCode.Subscribe;

    [JsonProperty()]
    public SubscribeData Data { get; }
}
