namespace Core.Network.TerminalConnection;

/// <summary>
/// Operation codes carried in every terminal message; both ends must agree on the values.
/// </summary>
public enum TerminalOpCode
{
    SubscribeTerminal = 1,
    ReportTerminalStatus = 2,
    Ping = 3,
    Pong = 4,
    ReportConnectionStatus = 5,
    ThemeVisualsChanged = 6,
    DiscoveryFailed = 7
}
