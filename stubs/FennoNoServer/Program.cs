// Stand-in for the FennoNo print-management server: serves what FennoNoService and WebSocketClient of the
// package call (token, server config, certificates, hello, heartbeat, terminal registration, scan submit,
// the messages websocket) from its own state, and creates terminals by calling the package.
// Its own routes under /stub/ let a user or a test publish topics, change a section of the config
// (publishing license.change or settings.change) and read what came.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var settings = app.Configuration;
var log = app.Logger;
var state = new ServerState(Path.Combine(AppContext.BaseDirectory, "server-config.json"));

app.UseWebSockets();
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    log.LogInformation("{Method} {Path}", context.Request.Method, path);
    if (path.StartsWith("/api/v3") && !state.Tokens.ContainsKey(context.Request.Headers.Authorization.ToString().Replace("Bearer ", "")))
    {
        log.LogWarning("Refused a bearer token it did not issue");
        context.Response.StatusCode = 401;
        return;
    }

    await next();
});

app.MapPost("/api/auth/token", (JsonObject body) =>
{
    if ((string?)body["client_id"] != settings["ClientId"] || (string?)body["client_secret"] != settings["ClientSecret"]
        || (string?)body["scope"] != settings["Scope"] || (string?)body["grant_type"] != "client_credentials")
    {
        log.LogWarning("Refused credentials of client {ClientId}", (string?)body["client_id"]);
        return Results.Unauthorized();
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    state.Tokens[token] = true;
    return Results.Json(new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = settings["Scope"]! });
});

app.MapGet("/api/v3/server/config", () => Results.Content(state.Config.ToJsonString(), "application/json"));
app.MapGet("/api/v3/certificates/server", () => state.ServerCertificate);
app.MapGet("/api/v3/certificates/ca", () => state.CertificateAuthority);

app.MapPost("/api/v3/terminals/hello", (JsonArray hellos) => hellos.Select(hello =>
{
    var id = (string)hello!["id"]!;
    var known = state.Terminals.TryGetValue(id, out var address) && address == (string?)hello["ipAddress"];
    log.LogInformation("Hello of terminal {Id}: {Result}", id, known ? "Success" : "NotFound");
    return new { id, result = new { result = known ? "Success" : "NotFound" } };
}).ToArray());

app.MapPost("/api/v3/terminals/heartbeat", (JsonArray heartbeats) => heartbeats.Select(heartbeat =>
{
    var id = (string)heartbeat!["id"]!;
    var known = state.Terminals.ContainsKey(id);
    if (known)
        state.Heartbeats[id] = heartbeat["status"]!.DeepClone();
    log.LogInformation("Heartbeat of terminal {Id}: {Status}", id, heartbeat["status"]?.ToJsonString());
    return new { id, result = known ? "Success" : "NotFound" };
}).ToArray());

app.MapPost("/api/v3/terminals/register", (JsonObject body) =>
{
    var address = (string)body["address"]!;
    var id = state.NextTerminalId();
    log.LogInformation("Registering a terminal at {Address} as {Id}", address, id);
    // Answer first: the package waits for the discovery only after this call has returned.
    _ = Task.Run(async () =>
    {
        await Task.Delay(200);
        await CreateTerminalAsync(id, address);
    });
    return Results.Ok();
});

app.MapPost("/api/v3/scanProfiles/{id}/submit", (string id, JsonObject body) =>
{
    state.Recorded.Add(new JsonObject { ["scanProfile"] = id, ["submission"] = body.DeepClone() });
    log.LogInformation("Scan submitted to profile {Id}: {Body}", id, body.ToJsonString());
    return Results.Ok();
});

app.Map("/platform/messages", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }

    var client = new MessageClient(await context.WebSockets.AcceptWebSocketAsync());
    state.Clients.Add(client);
    await client.ListenAsync(state, log);
});

// The stand-in's own routes.
app.MapPost("/stub/terminals/{id}", async (string id, string address) => await CreateTerminalAsync(id, address));
app.MapGet("/stub/terminals", () => new { terminals = state.Terminals, heartbeats = state.Heartbeats });
app.MapGet("/stub/recorded", () => state.Recorded);
app.MapGet("/stub/subscriptions", () => state.Clients.SelectMany(client => client.Subscriptions.Values));
app.MapPost("/stub/publish/{topic}", async (string topic) => new { delivered = await state.PublishAsync(topic) });
app.MapPut("/stub/config/{section}", async (string section, JsonNode value) =>
{
    state.Config[section] = value.DeepClone();
    return new { delivered = await state.PublishAsync(section == "license" ? "license.change" : "settings.change") };
});

app.Run();

async Task<IResult> CreateTerminalAsync(string id, string address)
{
    var terminal = new JsonObject
    {
        ["printerId"] = state.Terminals.Count + 1,
        ["printerAddress"] = address,
        ["packageUrl"] = settings["PackageUrl"],
        ["serverAddress"] = new Uri(settings["Urls"]!.Split(';')[0]).Host,
        ["loginMethod"] = 1,
        ["loginMethodSimple"] = 0x100 | 0x200,
        ["idleTimeout"] = 60,
        ["model"] = "Ralvirix MP 3000",
        ["guestLogin"] = "false",
        ["guestLoginScreen"] = "copy",
        ["localSpool"] = new JsonObject { ["enabled"] = false, ["deleteTimeout"] = 0, ["followMe"] = false },
        ["offlineLogin"] = new JsonObject { ["enabled"] = false, ["sync"] = new JsonObject { ["enabled"] = false } },
        ["vendorSpecificParams"] = new JsonObject { ["adminPin"] = "1234", ["logDebug"] = "true", ["jobAccounting"] = "1" },
        ["loginMethodDefault"] = "Keyboard"
    };
    using var http = new HttpClient();
    var response = await http.PutAsync($"{settings["PackageUrl"]!.TrimEnd('/')}/api/v2/terminal/{id}",
        new StringContent(terminal.ToJsonString(), Encoding.UTF8, "application/json"));
    var answer = await response.Content.ReadAsStringAsync();
    log.LogInformation("Package answered the creation of terminal {Id}: {Status} {Answer}", id, (int)response.StatusCode, answer);
    if (response.IsSuccessStatusCode)
        state.Terminals[id] = address;
    return Results.Content(answer, "application/json", statusCode: (int)response.StatusCode);
}

class ServerState
{
    private int _terminalCounter = 100;
    private int _subscriptionCounter;
    private int _messageCounter;

    public ServerState(string configPath)
    {
        Config = JsonNode.Parse(File.ReadAllText(configPath))!.AsObject();
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=FennoNo Stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        using var serverKey = RSA.Create(2048);
        var serverRequest = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var server = serverRequest.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2), RandomNumberGenerator.GetBytes(8));
        CertificateAuthority = ca.ExportCertificatePem();
        ServerCertificate = server.ExportCertificatePem();
    }

    public JsonObject Config { get; }
    public string CertificateAuthority { get; }
    public string ServerCertificate { get; }
    public ConcurrentDictionary<string, bool> Tokens { get; } = new();
    public ConcurrentDictionary<string, string> Terminals { get; } = new();
    public ConcurrentDictionary<string, JsonNode> Heartbeats { get; } = new();
    public ConcurrentBag<MessageClient> Clients { get; } = new();
    public JsonArray Recorded { get; } = new();

    public string NextTerminalId() => Interlocked.Increment(ref _terminalCounter).ToString();
    public int NextSubscriptionId() => Interlocked.Increment(ref _subscriptionCounter);

    public async Task<int> PublishAsync(string topic)
    {
        var delivered = 0;
        foreach (var client in Clients)
        {
            foreach (var subscription in client.Subscriptions.Where(s => s.Value == topic))
            {
                var message = new JsonObject { ["id"] = Interlocked.Increment(ref _messageCounter), ["topic"] = topic, ["params"] = new JsonObject() };
                if (await client.SendAsync(1, message))
                    delivered++;
            }
        }

        return delivered;
    }
}

class MessageClient
{
    private readonly WebSocket _socket;
    private readonly SemaphoreSlim _sendLock = new(1);

    public MessageClient(WebSocket socket)
    {
        _socket = socket;
    }

    public ConcurrentDictionary<int, string> Subscriptions { get; } = new();

    public async Task ListenAsync(ServerState state, ILogger log)
    {
        var buffer = new byte[16384];
        while (_socket.State == WebSocketState.Open)
        {
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Close)
                break;

            var packet = JsonNode.Parse(text.ToString())!;
            var data = packet["data"]!;
            switch ((int)packet["opcode"]!)
            {
                case 1 when !state.Tokens.ContainsKey((string?)data["authToken"] ?? ""):
                    log.LogWarning("Subscription to {Topic} refused: unknown token", (string?)data["topic"]);
                    await SendAsync(2, new JsonObject { ["code"] = 2, ["msg"] = "Unauthorized" });
                    break;
                case 1:
                    var id = state.NextSubscriptionId();
                    Subscriptions[id] = (string)data["topic"]!;
                    log.LogInformation("Subscription {Id} to {Topic}", id, (string)data["topic"]!);
                    await SendAsync(3, id);
                    break;
                case 2:
                    Subscriptions.TryRemove((int)data["id"]!, out _);
                    break;
            }
        }
    }

    public async Task<bool> SendAsync(int opcode, JsonNode data)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (_socket.State != WebSocketState.Open)
                return false;
            var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["opcode"] = opcode, ["data"] = data }.ToJsonString());
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
