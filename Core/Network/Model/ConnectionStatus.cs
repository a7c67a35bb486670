/*
 * Records the hello and heartbeat outcomes of a connection; IsOk needs both to be Success. Value
 * equality and Clone let a caller keep a snapshot and compare later to skip reports that did not
 * change.
 */
using Newtonsoft.Json;

namespace Core.Network.Model;

public sealed class ConnectionStatus : ICloneable
{
    [JsonProperty("hello")]
    public HelloResultResult Hello { get; set; } = HelloResultResult.Unknown;

    [JsonProperty("heartbeat")]
    public HeartbeatResult Heartbeat { get; set; }

    public bool IsOk()
    {
        return Hello == HelloResultResult.Success && Heartbeat == HeartbeatResult.Success;
    }
    
    public object Clone()
    {
        return new ConnectionStatus
        {
            Hello = Hello,
            Heartbeat = Heartbeat,
        };
    }

    private bool Equals(ConnectionStatus other)
    {
        return Hello == other.Hello && Heartbeat == other.Heartbeat;
    }

    /// <summary>
    /// Equals(null) returns false, so the first comparison against an unset snapshot always counts
    /// as a change.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((ConnectionStatus)obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Hello, Heartbeat);
    }
}
