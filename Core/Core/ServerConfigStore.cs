/*
 * Shared holder for the server config; null means not loaded.
 */
using Core.Network.Model;

namespace Core.Core
{
    public class ServerConfigStore
    {
        public ServerConfig? ServerConfig { get; set; }
    }
}
