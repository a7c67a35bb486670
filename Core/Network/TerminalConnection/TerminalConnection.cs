/*
 * Runs one terminal's websocket session on the server. ListenAsync reads frames, reassembles text
 * messages into a TerminalMessage and dispatches them by opcode to subscription, status reporting
 * or ping handling. Subscription checks the package version, the terminal record, the resolved
 * address against the connection IP and the terminal's state, then sends the result and starts a
 * reset, discovery or registration in the background. SendMsgAsync serializes with camelCase names
 * and holds a one-slot lock, so frames sent concurrently never interleave. When the loop ends, the
 * socket is closed if still possible, a subscribed terminal is deregistered, and
 * WaitDisconnectionAsync completes.
 */
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using Core.Common;
using Core.Core;
using Core.Database.Model;
using Core.Helpers;
using Core.Network.Model;
using Core.Network.TerminalConnection.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NLog;
using ILogger = NLog.ILogger;
using SubscribeTerminalRequest = Core.Network.TerminalConnection.Dto.SubscribeTerminalRequest;

namespace Core.Network.TerminalConnection;

using WebSocket = System.Net.WebSockets.WebSocket;

public class TerminalConnection
{
    private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly WebSocket _webSocket;
    private readonly string _ipAddress;
    private readonly TermLogger _termLogger;
    private readonly CancellationToken _requestAborted;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Snapshot of the last status sent; it is null until the first report, so the first
    /// ReportConnectionStatus call always sends.
    /// </summary>
    private ConnectionStatus? _lastReportedConnectionStatus;
    /// <summary>
    /// Set only on the Ok path of SubscribeAsync; until then ReportStatus ignores statuses and
    /// OnDisconnectedAsync skips deregistration.
    /// </summary>
    public string? TerminalId { get; private set; } = null;
    /// <summary>
    /// DateParseHandling.None keeps date-like strings inside incoming JObjects as plain strings
    /// instead of converting them to DateTime.
    /// </summary>
    private readonly JsonSerializerSettings _jsonSerializerSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        DateParseHandling = DateParseHandling.None
    };
    public ConnectionStatus ConnectionStatus { get; } = new();
    public event TerminalStatusChangedHandler? TerminalStatusChanged;
    /// <summary>
    /// Completed by OnDisconnectedAsync; SetResult throws if called a second time, so ListenAsync
    /// must run only once per connection.
    /// </summary>
    private readonly TaskCompletionSource _disconnectionCompletedTask = new();
    /// <summary>
    /// A WebSocket allows only one pending send at a time, so this lock orders SendAsync calls
    /// coming from the listen loop, status reports and background tasks.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1);
    /// <summary>
    /// Replaced as a whole by ReportStatus; it starts as idle with an empty job list.
    /// </summary>
    public TerminalStatus TerminalStatus { get; private set; } = new();

    public TerminalConnection(WebSocket webSocket, string ipAddress, CancellationToken requestAborted, IServiceScopeFactory scopeFactory)
    {
        _webSocket = webSocket;
        _ipAddress = ipAddress;
        _requestAborted = requestAborted;
        _scopeFactory = scopeFactory;
        _termLogger = new TermLogger(_logger);
    }

    /// <summary>
    /// The snapshot is cloned so later changes to ConnectionStatus do not alter it. It is updated
    /// before sending, and SendMsgAsync swallows failures, so a lost report is sent again only
    /// after the status changes once more.
    /// </summary>
    public async Task ReportConnectionStatus()
    {
        if (ConnectionStatus.Equals(_lastReportedConnectionStatus))
        {
            return;
        }
        _lastReportedConnectionStatus = (ConnectionStatus)ConnectionStatus.Clone();

        await SendMsgAsync(Guid.NewGuid().ToString(), TerminalOpCode.ReportConnectionStatus, ConnectionStatus, _requestAborted);
    }

    public async Task SendThemeVisualsChanged()
    {
        // Sent without a body, so the envelope's Message is serialized as a JSON null.
        await SendMsgAsync<object?>(Guid.NewGuid().ToString(), TerminalOpCode.ThemeVisualsChanged, null, _requestAborted);
    }

    /// <summary>
    /// Wraps msg in a TerminalMessage and sends it as one final text frame; either the connection
    /// token or ct can cancel it. Every exception, including cancellation, is logged and not
    /// rethrown, so callers never observe a failed send.
    /// </summary>
    public async Task SendMsgAsync<T>(string requestId, TerminalOpCode opCode, T? msg, CancellationToken ct = default)
    {
        using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_requestAborted, ct);
        var linkedToken = linkedTokenSource.Token;
        try
        {
            TerminalMessage message = new()
            {
                RequestId = requestId,
                OpCode = opCode,
            };
            if (msg != null)
            {
                // JObject.FromObject needs msg to serialize to a JSON object; a primitive or a
                // collection throws, and the catch below logs it.
                message.Message = JObject.FromObject(msg, JsonSerializer.Create(_jsonSerializerSettings));
            }
            
            // Pong replies to frequent pings are kept out of the info log.
            if (opCode != TerminalOpCode.Pong)
            {
                _termLogger.LogTermInfo(_ipAddress, TerminalId, "Sending message with opcode {OpCode}", opCode);    
            }
            
            // The check means the extra serialization runs only when debug logging is enabled.
            if (_logger.IsEnabled(NLog.LogLevel.Debug))
            {
                _termLogger.LogTermDebug(_ipAddress, TerminalId, "Sending Data {}",
                    JsonConvert.SerializeObject(message, _jsonSerializerSettings));    
            }
            
            var sendBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, _jsonSerializerSettings));
            // The message is serialized before the lock is taken, so only the socket write itself
            // is serialized.
            await _sendLock.WaitAsync(linkedToken);
            try
            {
                await _webSocket.SendAsync(sendBytes, WebSocketMessageType.Text, true, linkedToken);
            }
            finally
            {
                _sendLock.Release();
            }
        }
        catch (WebSocketException e)
        {
            // Socket errors are logged as warnings; any other exception, cancellation included, is
            // logged as an error.
            _termLogger.LogTermWarning(e, _ipAddress, TerminalId,
                "A websocket error ({}) occured while sending data. Websocket may be already closed.", e.WebSocketErrorCode);
        }
        catch (Exception e)
        {
            _termLogger.LogTermError(e, _ipAddress, TerminalId, "An unexpected error occured while sending sending data");
        }
    }

    /// <summary>
    /// Starts the close handshake with NormalClosure, and failures are only logged. ListenAsync
    /// then receives the peer's Close frame and ends.
    /// </summary>
    public async Task CloseAsync()
    {
        try
        {
            await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", _requestAborted);
        }
        catch (Exception e)
        {
            _termLogger.LogTermError(e, _ipAddress, TerminalId, "An exception was thrown while closing the websocket");
        }
    }

    /// <summary>
    /// Loops while the socket is Open. Each pass reads 4096-byte chunks until EndOfMessage, keeps
    /// only text chunks, then handles the whole message once; for example, a 10,000-byte text
    /// message arrives as 4096 + 4096 + 1808 bytes. An exception from receiving, deserializing or a
    /// handler leaves the loop, but the finally block still runs the disconnect steps.
    /// </summary>
    public async Task ListenAsync()
    {
        try
        {
            do
            {
                StringBuilder strData = new();
                WebSocketReceiveResult result;
                do
                {
                    var buffer = new byte[4096];
                    result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _requestAborted);

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        strData.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                }
                while (!result.EndOfMessage);

                switch (result.MessageType)
                {
                    case WebSocketMessageType.Text:
                        // Messages over 500 characters are logged by size only, which keeps debug
                        // logs short.
                        if (strData.Length > 500)
                        {
                            _termLogger.LogTermDebug(_ipAddress, TerminalId, "Receiving Long text data (Size {})", strData.Length);
                        }
                        else
                        {
                            _termLogger.LogTermDebug(_ipAddress, TerminalId, "Receiving Text data {}", strData);
                        }
                            
                        // Uses the same settings as outgoing messages; Message stays a JObject
                        // until HandleMessageAsync converts it for the opcode.
                        var message = JsonConvert.DeserializeObject<TerminalMessage>(strData.ToString(), _jsonSerializerSettings)!;

                        await HandleMessageAsync(message);
                        break;
                    // After a Close frame the state is no longer Open, so the loop ends and
                    // OnDisconnectedAsync answers the close.
                    case WebSocketMessageType.Close:
                        _termLogger.LogTermInfo(_ipAddress, TerminalId, "Close requested.");
                        break;
                    default:
                        _termLogger.LogTermWarning(_ipAddress, TerminalId, "Type of received message ({}) is not supported.",
                            result.MessageType);
                        break;
                }
            } while (_webSocket.State == WebSocketState.Open);
        }
        finally
        {
            // Runs whether the loop ends normally or through an exception such as cancellation.
            await OnDisconnectedAsync();
        }
    }

    /// <summary>
    /// Closes the output side if that is still possible, removes a subscribed terminal from
    /// TerminalRegister in a fresh service scope, and then completes the disconnection task.
    /// </summary>
    private async Task OnDisconnectedAsync()
    {
        // Open means the server ends first; CloseReceived means the peer asked to close and is
        // waiting for a close frame in reply.
        if (_webSocket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            try
            {
                _termLogger.LogTermInfo(_ipAddress, TerminalId, "Sending close on disconnection.");

                // Uses CancellationToken.None because the connection token may already be
                // cancelled here; CloseOutputAsync sends the frame without waiting for the peer's
                // reply.
                await _webSocket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "", CancellationToken.None);
            }
            catch (Exception e)
            {
                _termLogger.LogTermError(e, _ipAddress, TerminalId,
                    "An exception was thrown while closing the websocket " + _webSocket.State);
            }
        }
        
        // A connection that never subscribed successfully was never added to the register by
        // RegisterTerminal.
        if (TerminalId != null)
        {
            await Fire.Wait(_scopeFactory, async (TerminalRegister register) =>
            {
                await register.RemoveTerminalAsync(this);
                _termLogger.LogTermInfo(_ipAddress, TerminalId, "Terminal deregistered");
            });
        }
        _disconnectionCompletedTask.SetResult();
    }

    /// <summary>
    /// Completes only through OnDisconnectedAsync, after the close and deregistration steps;
    /// nothing in this class faults or cancels it.
    /// </summary>
    public Task WaitDisconnectionAsync()
    {
        return _disconnectionCompletedTask.Task;
    }

    /// <summary>
    /// SubscribeTerminal and ReportTerminalStatus need a Message payload; a null Message throws
    /// here, which ends the listen loop. A Ping without a RequestId still gets a Pong, with a null
    /// RequestId.
    /// </summary>
    private async Task HandleMessageAsync(TerminalMessage message)
    {
        if (message.OpCode != TerminalOpCode.Ping)
        {
            _termLogger.LogTermInfo(_ipAddress, TerminalId, "Receiving message with OpCode {OpCode}", message.OpCode);    
        }
        switch (message.OpCode)
        {
            case TerminalOpCode.SubscribeTerminal:
                await SubscribeAsync(message.RequestId!, message.Message!.ToObject<SubscribeTerminalRequest>()!);
                break;
            case TerminalOpCode.ReportTerminalStatus:
                ReportStatus(message.Message!.ToObject<TerminalStatus>()!);
                break;
            case TerminalOpCode.Ping:
                // The Pong reuses the ping's RequestId and carries no payload.
                await SendMsgAsync<object?>(message.RequestId!, TerminalOpCode.Pong, null, _requestAborted);
                break;
            default:
                _termLogger.LogTermWarning(_ipAddress, TerminalId, "Unknown opcode({})", message.OpCode);
                break;
        }
    }

    /// <summary>
    /// Runs the checks inside a fresh ITerminalManager scope in a fixed order: version, empty id,
    /// unknown id, IP mismatch, not initialized. The first failing check returns its result. Only
    /// the Ok path sets TerminalId and updates capabilities. The response is sent before any
    /// follow-up action starts.
    /// </summary>
    private async Task SubscribeAsync(string requestId, SubscribeTerminalRequest request)
    {
        var terminalId = request.TerminalId;
        var terminalVersion = request.TerminalVersion;
        
        SubscribeTerminalResponse response = await Fire.Wait<SubscribeTerminalResponse>(_scopeFactory, async (ITerminalManager manager) =>
        {
            var serverPackageVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
            
            if (!serverPackageVersion.Equals(terminalVersion))
            {
                _termLogger.LogTermError(null, _ipAddress, null, "The terminal version installed on this device ({}) does not match the server package version ({}).", terminalVersion, serverPackageVersion);
                return new SubscribeTerminalResponse { Result = SubscribeResultType.PkgVersionMismatch };
            }
            
            // The version check runs first, so even a new terminal with an empty id is rejected on
            // a mismatch.
            if (string.IsNullOrEmpty(terminalId))
            {
                _termLogger.LogTermInfo(_ipAddress, null, "New terminal detected. Configuring.");
                return new SubscribeTerminalResponse { Result = SubscribeResultType.ConfigurationPending };
            }
            
            var terminal = await manager.FindAsync(terminalId, _requestAborted);
            if (terminal == null)
            {
                _termLogger.LogTermWarning(_ipAddress, null, "Id {} not found.", terminalId);
                return new SubscribeTerminalResponse { Result = SubscribeResultType.NotFound };
            }

            // Resolves the stored printer address and requires the connection's IP to be among the
            // results; IPAddress.Parse throws if _ipAddress is not a literal address.
            var ipAddresses = await Dns.GetHostAddressesAsync(terminal.TerminalModel.PrinterAddress, _requestAborted);
            var parsedIp = IPAddress.Parse(_ipAddress);
            if (ipAddresses.All(ipAddress => !ipAddress.Equals(parsedIp)))
            {
                _termLogger.LogTermWarning(_ipAddress, null, "Ip of terminal(Id {}) doesn't match with the Ip of connection.", terminal.Id);
                return new SubscribeTerminalResponse { Result = SubscribeResultType.WrongIp };
            }
            
            if (terminal.State != TerminalState.Initialized)
            {
                _termLogger.LogTermInfo(_ipAddress, terminal.Id, "Terminal is not initialized.");
                return new SubscribeTerminalResponse { Result = SubscribeResultType.NotInitialized };
            }

            // Set inside the scope callback before the response is sent; later log lines and
            // ReportStatus depend on it.
            TerminalId = terminal.Id;
            _termLogger.LogTermInfo(_ipAddress, TerminalId, "Terminal found");
            
            await manager.UpdateCapabilitiesAndPlatformInfoAsync(terminal, _requestAborted);
            
            _termLogger.LogTermInfo(_ipAddress, TerminalId, "Terminal registered");

            return new SubscribeTerminalResponse { Result = SubscribeResultType.Ok };
        });
        
        await SendMsgAsync(requestId, TerminalOpCode.SubscribeTerminal, response, _requestAborted);

        switch (response.Result)
        {
            case SubscribeResultType.NotInitialized:
                _termLogger.LogTermInfo(_ipAddress, null, "Terminal will initialize.");
                // terminalId is non-empty here, because an empty id already returned
                // ConfigurationPending.
                ResetTerminal(terminalId!);
                break;
            case SubscribeResultType.NotFound:
            case SubscribeResultType.ConfigurationPending:
                _termLogger.LogTermInfo(_ipAddress, null, "Terminal will request discovery.");
                // Discovery works from the connection IP, since neither result has a usable
                // terminal record.
                DiscoverTerminal(_ipAddress);
                break;
            case SubscribeResultType.Ok:
                _termLogger.LogTermInfo(_ipAddress, TerminalId, "Terminal will be registered");
                RegisterTerminal();
                break;
            // Reached for PkgVersionMismatch and WrongIp; the socket is left open.
            default:
                _termLogger.LogTermInfo(_ipAddress, null, "No action required.");
                break;
            
        }
    }

    /// <summary>
    /// Runs in the background in a new scope without a token, so the reset is not bound to this
    /// connection's lifetime.
    /// </summary>
    private void ResetTerminal(string terminalId)
    {
        Fire.Forget<ITerminalManager>(_scopeFactory, async manager => await manager.ResetAsync(terminalId));
    }

    /// <summary>
    /// Runs in the background and SubscribeAsync does not await it, so more messages may arrive
    /// before this connection is added to the waiting terminals.
    /// </summary>
    private void RegisterTerminal()
    {
        Fire.Forget<TerminalRegister>(_scopeFactory, async register =>
        {
            await register.AddWaitingTerminal(this);
            _termLogger.LogTermInfo(_ipAddress, TerminalId, "Terminal registered");
        });
    }
    
    /// <summary>
    /// When discovery returns false, sends DiscoveryFailed and then starts a normal close, which
    /// ends ListenAsync once the peer's close frame arrives.
    /// </summary>
    private void DiscoverTerminal(string address)
    {
        Fire.Forget<TerminalRegister>(_scopeFactory, async terminalRegister =>
        {
            if (!await terminalRegister.DiscoveryTerminalAsync(address))
            {
                await SendMsgAsync<object?>(Guid.NewGuid().ToString(), TerminalOpCode.DiscoveryFailed, null, _requestAborted);
                await CloseAsync();
            }
        });
    }

    /// <summary>
    /// Raises TerminalStatusChanged only when Idle flips or the has-jobs state changes, so going
    /// from 2 to 3 jobs raises nothing but going from 2 to 0 does. A null list compares as null
    /// rather than false, so switching between a null list and an empty one also raises the event.
    /// </summary>
    private void ReportStatus(TerminalStatus status)
    {
        if (TerminalId == null)
        {
            _termLogger.LogTermWarning(_ipAddress, TerminalId, "Terminal is not registered yet. Ignoring new status.");
            return;
        }
        _termLogger.LogTermInfo(_ipAddress, TerminalId, "Report Status -> Current User = {} | Idle = {} | Jobs Count = {}", status.UserId, status.Idle, status.Jobs?.Count);

        var previouslyIdle = TerminalStatus.Idle;
        var previouslyPrinting = TerminalStatus.Jobs?.Any();
        
        TerminalStatus = status;
        
        if (previouslyIdle != TerminalStatus.Idle || previouslyPrinting != TerminalStatus.Jobs?.Any())
        {
            // Invoked synchronously on the listen loop, so a slow handler stalls it and a throwing
            // handler ends it.
            TerminalStatusChanged?.Invoke(this);
        }
    }
    
    /// <summary>
    /// sender is the TerminalConnection that raised the event.
    /// </summary>
    public delegate void TerminalStatusChangedHandler(object sender);
}
