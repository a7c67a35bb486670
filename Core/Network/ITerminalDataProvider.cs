/*
 * Exposes two byte-array keys, a packet key and a common key, to the network code.
 */
namespace Core.Network
{
    public interface ITerminalDataProvider
    {
        byte[] PacketKey { get; }
        byte[] CommonKey { get;}
    }
}
