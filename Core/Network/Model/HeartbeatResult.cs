namespace Core.Network.Model
{
    /// <summary>
    /// Success is 0, so an unset Heartbeat reads as Success.
    /// </summary>
    public enum HeartbeatResult
    {
        Success = 0,
        NotFound = 1,
        Error = 2
    }
}
