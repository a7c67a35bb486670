/*
 * Latest status from a terminal; defaults read as idle with an empty job list.
 */
using Core.Controllers.DTOs;

namespace Core.Network.TerminalConnection;

public sealed class TerminalStatus
{
    public int? UserId { get; set; }
    public bool Idle { get; set; } = true;
    public List<HeartBeatDto.JobDto>? Jobs { get; set; } = new();
}
