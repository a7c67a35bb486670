using System.Threading;
using System.Threading.Tasks;

namespace Core.WebSocket;

/// <summary>
/// Starts the background websocket connection; the token stops that connection.
/// </summary>
public interface IWebSocketClient
{
    Task StartBackgroundTaskAsync(CancellationToken token = default);
}
