/*
 * Pairs an optional Id string with a heartbeat result value.
 */
namespace Core.Network.Model
{
    public class HeartBeatResponse
    {
        public string? Id { get; set; }
        public HeartbeatResult Result { get; set; }
    }
}
