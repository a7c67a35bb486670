/*
 * Keeps a web socket connection to the platform's message endpoint and reacts to topics published
 * there. If a package exists, a long-running task builds the client, wires its reconnection,
 * disconnection and message streams, and blocks until the given token is cancelled. Each
 * reconnection drops the recorded subscriptions and subscribes again to the built-in and subclass
 * topics, and the server's Result packets record the new subscription ids. Messages are sent by
 * topic to handlers that refresh package settings, update the license or notify active terminals
 * of theme changes. The endpoint comes from the services ini file, or else from the package URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Core.Common;
using Core.Config;
using Core.Core;
using Core.Helpers;
using Core.Network.TerminalConnection;
using Core.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Websocket.Client;

namespace Core.WebSocket;

public class WebSocketClient : IWebSocketClient, IDisposable
{
    /// <summary>
    /// Port used for the default endpoint when the ini file has no ProxyPort value.
    /// </summary>
    public const int DefaultPort = 8090;
    
    private readonly ILogger<WebSocketClient> _logger;
    private readonly JsonSerializerSettings _jsonSerializerSettings;
    protected readonly IServiceScopeFactory ScopeFactory;
    private readonly FennoNoService _globalService;
    /// <summary>
    /// Server-assigned ids of the current subscriptions, filled from Result packets and emptied on
    /// reconnection. Every access locks the list, because packet processing runs through Task.Run
    /// apart from the reconnection callbacks.
    /// </summary>
    private readonly List<int> _subscriptionIds;
    /// <summary>
    /// Set to CancellationToken.None, so operations given this token are never cancelled through
    /// it.
    /// </summary>
    private readonly CancellationToken _cancellationToken;
    private readonly ServicesIniFileHandler _servicesIniFileHandler;
    private readonly bool _debug;

    // Topics
    protected const string SettingsChange = "settings.change";
    protected const string LicenseChange = "license.change";
    protected const string ThemeVisualsChanged = "terminal.themeVisualsChanged";
    
    private WebsocketClient _client;
    /// <summary>
    /// Package URL read at startup; the default endpoint is derived from it.
    /// </summary>
    private string _fennonoUrl;

    public WebSocketClient(FennoNoService globalService, ILogger<WebSocketClient> logger, IServiceScopeFactory scopeFactory, ServicesIniFileHandler servicesIniFileHandler, IConfiguration configuration)
    {
        _logger = logger;
        // Camel-case property names, used both for outgoing requests and for parsing incoming
        // packets.
        _jsonSerializerSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
        ScopeFactory = scopeFactory;
        _globalService = globalService;
        _subscriptionIds = new List<int>();
        _cancellationToken = CancellationToken.None;
        _servicesIniFileHandler = servicesIniFileHandler;
        // Debug flag from configuration, false when absent.
        _debug = configuration.GetValue(OptionsProvider.DEBUG, false);
    }
    
    public async Task StartBackgroundTaskAsync(CancellationToken token)
    {
        if (_client != null)
        {
            _logger.LogWarning("Websocket client already initialized!");
            return;
        }

        // A null URL means no package exists yet. The method then returns without creating a
        // client, so it can be called again later.
        _fennonoUrl = await GetServerUrlAsync(token);
        
        if (_fennonoUrl == null)
        {
            _logger.LogInformation("Package not yet initialized, deferring websocket start.");
            return;
        }
        
        // The connection runs on its own long-running task, so this method returns as soon as that
        // task is scheduled.
        var task = new Task(async () => await  StartAsync(token), _cancellationToken, TaskCreationOptions.LongRunning);
        
        task.Start();
    }

    private async Task StartAsync(CancellationToken token)
    {
        var exitEvent = new ManualResetEventSlim();
        
        try
        {
            var url = GetWebSocketUri();
            
            _client = new WebsocketClient(
                url,
                () =>
                {
                    // Factory the client uses to create each new socket.
                    var client = new ClientWebSocket();

                    if (_debug)
                    {
                        client.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
                    }
                    
                    return client;
                })
            {
                // The client library reconnects after 30 minutes with no received message, and
                // waits 20 seconds before retrying after a connection error.
                ReconnectTimeout = TimeSpan.FromMinutes(30),
                ErrorReconnectTimeout = TimeSpan.FromSeconds(20)
            };
            
            // Subscriptions are made from the reconnection stream, which this library also raises
            // for the initial connection.
            _client.ReconnectionHappened.Subscribe(async info => await OnReconnectionHappenedAsync(info));
            _client.DisconnectionHappened.Subscribe(async info => await OnDisconnectionHappenedAsync(info));
            _client.MessageReceived.Subscribe(OnMessageReceived);
            
            _logger.LogDebug("Starting web socket: {}", url);
            await _client.Start();
            _logger.LogDebug("Web socket is started");
            
            // The event is never set here, so the thread stays parked until the token is
            // cancelled, which throws the cancellation exception caught below.
            exitEvent.Wait(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The host stops
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception in web socket thread");
        }
        finally
        {
            _logger.LogDebug("Web socket thread stopped");
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Null-conditional, so disposing before StartAsync has created the client does nothing.
        _client?.Dispose();
    }

    #region Messages

    private void OnMessageReceived(ResponseMessage message)
    {
        // Processing is moved off the receive callback, so a slow handler does not hold up later
        // messages.
        Task.Run(async () => await ProcessPacketResultAsync(message.ToString()), _cancellationToken);
    }

    private async Task OnReconnectionHappenedAsync(Websocket.Client.Models.ReconnectionInfo info)
    {
        _logger.LogDebug("Reconnection happened, type: {}", info.Type);
        
        // The old subscription ids belong to the previous connection, so they are unsubscribed and
        // cleared before subscribing again.
        UnsubscribeEvents();
        await SubscribeEventsAsync();
    }

    private async Task SubscribeEventsAsync()
    {
        var topics = new[] { SettingsChange, LicenseChange, ThemeVisualsChanged };
        var customTopics = GetTopics();
        
        // Union drops any topic a subclass repeats from the built-in set, and all subscribe
        // requests are sent at once. SubscribeTopicAsync logs its own failures, so one failing
        // topic does not fail the others.
        var tasks = topics.Union(customTopics).Select(SubscribeTopicAsync);
        await Task.WhenAll(tasks);
    }
    
    protected virtual IEnumerable<string> GetTopics()
    {
        // Subclasses override this to add topics, and handle those topics by overriding
        // HandleMessageAsync.
        return Array.Empty<string>();
    }

    private async Task OnDisconnectionHappenedAsync(DisconnectionInfo info)
    {
        _logger.LogDebug("Disconnection happened, type: {}", info.Type);

        // Only server-side closes, lost connections and errors trigger a manual reconnect; other
        // disconnection types are left alone.
        if (info.Type is DisconnectionType.ByServer or DisconnectionType.Lost or DisconnectionType.Error)
        {
            // Waits 30 seconds first, so a failing server is not retried in a tight loop.
            await Task.Delay(TimeSpan.FromSeconds(30), _cancellationToken);
            await ReconnectAsync();
        }
    }

    private async Task ReconnectAsync()
    {
        try
        {
            // The URI is rebuilt each time, so changed ini values take effect on reconnect.
            var uri = GetWebSocketUri();
            _logger.LogDebug("Trying to reconnect to web socket {}", uri);
            _client.Url = uri;
            // Failures are only logged, and this method schedules no further attempt.
            await _client.Reconnect();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when reconnecting to web socket");
        }
    }

    private void UnsubscribeEvents()
    {
        lock (_subscriptionIds)
        {
            foreach (var id in _subscriptionIds)
            {
                try
                {
                    // Each stored id gets its own unsubscribe request. A failed send is logged and
                    // the loop continues with the next id.
                    var request = new UnsubscribeRequest(new UnsubscribeData
                    {
                        Id = id
                    });
                    
                    var serializedRequest = JsonConvert.SerializeObject(request, _jsonSerializerSettings);
                    _logger.LogDebug("Un-subscribing {}", id);
                    _client.Send(serializedRequest);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error when un-subscribing {}", id);
                }
            }
            
            // The list is cleared even when some sends failed, so stale ids are never sent again.
            _subscriptionIds.Clear();
        }
    }

    protected async Task SubscribeTopicAsync(string topic)
    {
        try
        {
            // A fresh auth token is fetched for every subscription, with an empty filter list.
            var data = new SubscribeData { AuthToken = await _globalService.GetToken(_cancellationToken), Topic = topic, Filter = Array.Empty<SubscribeFilter>() };
            var subscribeRequest = new SubscribeRequest(data);
            var serializedRequest = JsonConvert.SerializeObject(subscribeRequest, _jsonSerializerSettings);
            _logger.LogDebug("Subscribing {} request: {}", topic, serializedRequest);
            _client.Send(serializedRequest);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when subscribing to topic '{}'", topic);
        }
    }

    private async Task ProcessPacketResultAsync(string message)
    {
        _logger.LogDebug("Processing packet result: {}", message);

        try
        {
            // Property names are matched in camel case, and opcodes other than Message, Error and
            // Result are ignored. Any parse or handler exception is logged here.
            var packet = JsonConvert.DeserializeObject<ResultPacket>(message, _jsonSerializerSettings);

            switch (packet.OpCode)
            {
                case ServerSentPackageOpCode.Message:
                    await ProcessMessageDataAsync(packet.Data.ToString());
                    break;
                case ServerSentPackageOpCode.Error:
                    ProcessErrorData(packet.Data.ToString());
                    break;
                case ServerSentPackageOpCode.Result:
                    ProcessResultData(packet.Data.ToString());
                    break;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when processing packet result; {}", message);
        }
    }

    private void ProcessErrorData(string data)
    {
        _logger.LogDebug("Processing error data: {}", data);
    }

    private void ProcessResultData(string data)
    {
        _logger.LogDebug("Successfully subscribing a topic. SubscriptionId: {}", data);
        // The Result payload is taken as the numeric subscription id. A non-numeric payload makes
        // Convert.ToInt32 throw, and the caller logs that exception.
        lock (_subscriptionIds) _subscriptionIds.Add(Convert.ToInt32(data));
    }

    private async Task ProcessMessageDataAsync(string data)
    {
        // The inner message payload is parsed with default settings, unlike the outer packet.
        var messageData = JsonConvert.DeserializeObject<MessageData>(data);
        await HandleMessageAsync(messageData);
    }

    protected virtual async Task HandleMessageAsync(MessageData messageData) 
    {
        // Topics without a case are ignored. Subclasses can override this to handle the topics
        // they add in GetTopics, and call the base method for the built-in ones.
        switch (messageData.Topic)
        {
            case SettingsChange:
                await ProcessSettingsChangeAsync(messageData.Id);
                break;
            case LicenseChange:
                await ProcessLicenseChangeAsync(messageData.Id);
                break;
            case ThemeVisualsChanged:
                await ProcessThemeVisualsChanged(messageData.Id);
                break;
        }
    }

    private async Task ProcessSettingsChangeAsync(int dataId)
    {
        _logger.LogDebug("Processing {}. Data Id: {}", SettingsChange, dataId);
        
        try
        {
            // The package manager is re-initialized before the installer update runs.
            await Fire.Wait(ScopeFactory, async (PackageManager packageManager, IPackageInstaller packageInstaller) =>
            {
                await packageManager.InitAsync(_cancellationToken);
                await packageInstaller.UpdateAsync();
            });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when processing {}; Data Id: {}", SettingsChange, dataId);
        }
    }

    private async Task ProcessLicenseChangeAsync(int dataId)
    {
        _logger.LogDebug("Processing {}. Data Id: {}", LicenseChange, dataId);
        
        try
        {
            await Fire.Wait(ScopeFactory, async (ITerminalManager terminalManager, FennoNoService fennonoService, PackageManager packageManager) =>
            {
                // The license is read fresh from the server, stored in the package manager's
                // server config, and then pushed to the terminal manager.
                var config = await fennonoService.GetServerConfigAsync(CancellationToken.None);
                packageManager.ServerConfigStore.ServerConfig.License = config.License;
                await terminalManager.UpdateLicenseAsync(config.License);
            });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when processing {}; Data Id: {}", LicenseChange, dataId);
        }
    }

    private async Task ProcessThemeVisualsChanged(int dataId)
    {
        _logger.LogDebug("Processing {}. Data Id: {}", ThemeVisualsChanged, dataId);
        
        try
        {
            await Fire.Wait(ScopeFactory, async (TerminalRegister terminalRegister) =>
            {
                // Active terminals are looked up when the event arrives.
                var activeTerminals = await terminalRegister.GetActiveTerminals(CancellationToken.None);

                foreach (var entry in activeTerminals)
                {
                    var connection = entry.Value;
                    
                    // Each terminal is notified by its own Fire.Forget call instead of being
                    // awaited in turn.
                    Fire.Forget(ScopeFactory, async () =>
                    {
                        _logger.LogDebug("Publishing theme visuals change event to {}. Data Id: {}", entry.Key, dataId);
                        await connection.SendThemeVisualsChanged();
                    });
                }
            });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when processing {}; Data Id: {}", ThemeVisualsChanged, dataId);
        }
    }

    #endregion
    
    private Uri GetWebSocketUri()
    {
        try
        {
            // The ini file's endpoint takes priority. Missing values, or any exception while
            // reading the file, fall back to the default.
            var uri = GetWebSocketUriFromFile();
            
            if (uri != null)
            {
                return uri;
            }
            
            _logger.LogDebug("Couldn't get web socket Uri from {}. The default Uri will be used.", ServicesIniFileHandler.FileName);
            
            return GetDefaultWebSocketUri();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when getting web socket Uri from {}; the default Uri will be used", ServicesIniFileHandler.FileName);
            
            return GetDefaultWebSocketUri();
        }
    }

    private Uri GetDefaultWebSocketUri()
    {
        return new UriBuilder(new Uri(_fennonoUrl))
        {
            Scheme = "ws",
            Port = _servicesIniFileHandler.GetInt(ServicesIniFileHandler.ProxyPort, DefaultPort),
            Path = "platform/messages"
        }.Uri;
    }

    private Uri GetWebSocketUriFromFile()
    {
        // The file is reloaded on every call, and all four message values must be non-empty.
        _servicesIniFileHandler.LoadFile();
        var scheme = _servicesIniFileHandler[ServicesIniFileHandler.MessagesScheme];
        var hostname = _servicesIniFileHandler[ServicesIniFileHandler.MessagesHostname];
        var port = _servicesIniFileHandler[ServicesIniFileHandler.MessagesPort];
        var url = _servicesIniFileHandler[ServicesIniFileHandler.MessagesUrl];

        if (AnyEmptyValue(scheme, hostname, port, url, out var emptyValue))
        {
            _logger.LogDebug("{} has empty value.", emptyValue);
            return null;
        }
        
        // The port is parsed with Convert.ToInt32, so a non-numeric value throws and
        // GetWebSocketUri falls back to the default.
        return new UriBuilder
        {
            Scheme = scheme,
            Host = hostname,
            Port = Convert.ToInt32(port),
            Path = url
        }.Uri;
    }
    
    private async Task<string> GetServerUrlAsync(CancellationToken token = default)
    {
        // Returns null when no package exists, and otherwise the package's FennoNoUrl.
        return await Fire.Wait<string>(ScopeFactory, async (PackageManager packageManager) =>
        {
            var packageExists = await packageManager.ExistAsync(token);
            if (!packageExists)
            {
                return null;
            }

            var package = await packageManager.GetPackageAsync(token);
            return package.FennoNoUrl;
        });
    }

    private static bool AnyEmptyValue(
        string scheme, 
        string hostname, 
        string port, 
        string url, 
        out string emptyParameter)
    {
        // The checks run in a fixed order and report only the first empty name. For example, a set
        // scheme with an empty hostname and port yields hostname.
        if (string.IsNullOrEmpty(scheme))
        {
            emptyParameter = nameof(scheme);
            return true;
        }

        if (string.IsNullOrEmpty(hostname))
        {
            emptyParameter = nameof(hostname);
            return true;
        }

        if (string.IsNullOrEmpty(port))
        {
            emptyParameter = nameof(port);
            return true;
        }

        if (string.IsNullOrEmpty(url))
        {
            emptyParameter = nameof(url);
            return true;
        }

        emptyParameter = string.Empty;

        return false;
    }
}
