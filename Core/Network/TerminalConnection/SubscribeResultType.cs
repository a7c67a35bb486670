namespace Core.Network.TerminalConnection;

/// <summary>
/// Outcome of a subscribe request; sent back to the terminal and decides the follow-up action.
/// </summary>
public enum SubscribeResultType
{
    Ok = 0,
    PkgVersionMismatch = 1,
    ConfigurationPending = 2,
    NotFound = 3,
    WrongIp = 4,
    NotInitialized = 5
}
