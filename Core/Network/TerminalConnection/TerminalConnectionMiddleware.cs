/*
 * ASP.NET Core middleware that passes every request except /tws to the next handler and turns /tws
 * into a terminal websocket session. It first asks PackageManager, in its own scope, whether the
 * package is initialized and answers 400 if not; a request that is not a websocket also gets 400.
 * Each accepted socket gets a TerminalConnection whose token cancels on either client abort or
 * application stop, and the request stays open until ListenAsync returns.
 */
using Core.Common;
using Core.Core;
using Core.Helpers;
using Microsoft.Extensions.Hosting;
using NLog;

namespace Core.Network.TerminalConnection;

public class TerminalConnectionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IHostApplicationLifetime _hostLifetime;
    private readonly TermLogger _logger = new TermLogger(LogManager.GetCurrentClassLogger());

    public TerminalConnectionMiddleware(RequestDelegate next, IHostApplicationLifetime hostLifetime)
    {
        _next = next;
        _hostLifetime = hostLifetime;
    }

    public async Task Invoke(HttpContext context, TerminalRegister register, IServiceScopeFactory scopeFactory)
    {
        // PathString compares case-insensitively, so /TWS also matches, but /tws/ and deeper paths
        // go to the next middleware.
        if (context.Request.Path != "/tws")
        {
            await _next(context);
            return;
        }

        var terminalIp = context.GetTerminalIp();
        
        var isPackageInitialized = await Fire.Wait<bool>(scopeFactory, async (PackageManager packageManager) =>
            await packageManager.IsInitializedAsync(CancellationToken.None));

        if (!isPackageInitialized)
        {
            _logger.LogTermWarning(terminalIp, null, "Package not initialized, discarding connection.");
            context.Response.StatusCode = 400;
            return;
        }
        
        _logger.LogTermInfo(terminalIp, null, "Device WebSocket connected");

        if (context.WebSockets.IsWebSocketRequest)
        {
            try
            {
                // Linking the tokens lets a host shutdown end the receive loop as well as a
                // dropped client does; the source is disposed only after ListenAsync returns.
                using var cancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _hostLifetime.ApplicationStopping);
                var cancellationToken = cancellationTokenSource.Token;

                var webSocket = await context.WebSockets.AcceptWebSocketAsync();
                _logger.LogTermDebug(terminalIp, null, $"New Terminal Connection initiated.");

                TerminalConnection connection = new(webSocket, terminalIp, cancellationToken, scopeFactory);

                _logger.LogTermDebug(terminalIp, null, "Starting listening");
                await connection.ListenAsync();
                _logger.LogTermInfo(terminalIp, connection.TerminalId, "Finished listening");
            }
            catch (OperationCanceledException e) when (_hostLifetime.ApplicationStopping.IsCancellationRequested)
            {
                _logger.LogTermInfo(terminalIp, null, "Connection cancelled due to package is stopping");
            }
            catch (OperationCanceledException e) when (context.RequestAborted.IsCancellationRequested)
            {
                _logger.LogTermInfo(terminalIp, null, "Connection cancelled due to request aborted.", terminalIp);
            }
            catch (OperationCanceledException e)
            {
                _logger.LogTermWarning(e, terminalIp, null, "Connection cancelled.", terminalIp);
            }
            catch (Exception e)
            {
                _logger.LogTermError(e, terminalIp, null, "Error when connecting: {}", e.Message);
            }
        }
        else
        {
            context.Response.StatusCode = 400;
        }
    }
}
