/*
 * SubscribeAsync rejects a version mismatch and treats an empty id as new.
 */
using Core.Helpers;

namespace Core.Network.TerminalConnection.Dto;

public class SubscribeTerminalRequest
{
    public string? TerminalId { get; set; }
    public string? TerminalVersion { get; set; }
}
