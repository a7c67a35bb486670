/*
 * Single result value SubscribeAsync sends back and then branches on.
 */
namespace Core.Network.TerminalConnection.Dto;

public class SubscribeTerminalResponse
{
    public SubscribeResultType Result { get; set; }
}
