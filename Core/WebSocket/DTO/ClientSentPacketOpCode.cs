namespace Core.WebSocket;

/// <summary>
/// Opcodes for packets this client sends; keep the numbers unchanged.
/// </summary>
public enum ClientSentPacketOpCode
{
    Subscribe = 1,
    Unsubscribe = 2
}
