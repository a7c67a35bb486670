/*
 * WebSocket envelope; Message stays raw JSON until the opcode picks its type.
 */
using Newtonsoft.Json.Linq;

namespace Core.Network.TerminalConnection;

public class TerminalMessage
{
    public TerminalOpCode OpCode { get; set; }
    public string? RequestId { get; set; }
    public JObject? Message { get; set; }
}
