namespace Core.WebSocket;

/// <summary>
/// Opcodes matched against incoming packets; keep the numbers unchanged.
/// </summary>
public enum ServerSentPackageOpCode
{
    Message = 1,
    Error = 2,
    Result = 3
}
