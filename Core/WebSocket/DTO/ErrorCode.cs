namespace Core.WebSocket;

/// <summary>
/// Error codes; Unknown is 0, the value an unset field takes.
/// </summary>
public enum ErrorCode
{
    Unknown = 0,
    InvalidRequest = 1,
    Unauthorized = 2,
    UnknownTopic = 3
}
