// Stand-in for a Ralvirix printer and its embedded terminal app, which cannot be had here.
// The printer: TCP on <address>:11108 with the package's packet format (4-byte length, then a JSON object
// {terminalId, sessionId, opCode, data} encrypted with AES-128 ECB and zero padding), answering every
// OpCode from its own state: sessions, the config RefreshConfig gave it, the logged-in user, the jobs it
// was told about, the license, and its own log for GetAllLog (compressed, encrypted blocks).
// The terminal app: connects to the package's /tws with the X-Forwarded-For header the server's proxy
// would add, subscribes (without an id, then with the one RefreshConfig gave it), pings, reports its
// status and prints what the package pushes.
// Usage: dotnet Printer.dll --address 127.0.0.2 --package http://127.0.0.1:8040 [--version 1.0.0.0] [--id 101]
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
    options[args[i].TrimStart('-')] = args[i + 1];
var printer = new Printer(options.GetValueOrDefault("address", "127.0.0.2"), options.GetValueOrDefault("package", "http://127.0.0.1:8040"),
    options.GetValueOrDefault("version", "1.0.0.0"), options.GetValueOrDefault("id"));
await Task.WhenAny(printer.ServeTcpAsync(), printer.RunTerminalAppAsync());

class Printer
{
    // The keys of the package's TerminalDataProvider.
    private static readonly byte[] PacketKey = new byte[16];
    private static readonly byte[] CommonKey = new byte[16];
    private static readonly byte[] LogHeader = { 0x25, 0x14, 0x97, 0x46, 0x14, 0xd6, 0x86, 0x14, 0x25, 0x14, 0x97, 0x46 };
    private static readonly string[] HelloResults = { "Unknown", "Success", "InvalidConfiguration", "NotFound", "Error" };
    private static readonly string[] HeartbeatResults = { "Success", "NotFound", "Error" };

    private const int InvalidOperation = 4317;
    private const int InteractiveSessionInProgress = 0x20000005;
    private const int Error = 0x20000010;

    private readonly string _address;
    private readonly string _packageUrl;
    private readonly string _version;
    private readonly object _lock = new();
    private readonly HashSet<string> _sessions = new();
    private readonly List<JsonObject> _jobs = new();
    private readonly List<string> _log = new();
    private readonly SemaphoreSlim _sendLock = new(1);
    private string _terminalId;
    private int? _userId;
    private bool _subscribed;
    private ClientWebSocket _socket;

    public Printer(string address, string packageUrl, string version, string terminalId)
    {
        _address = address;
        _packageUrl = packageUrl;
        _version = version;
        _terminalId = terminalId;
    }

    private void Log(string line)
    {
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [printer {_address}] {line}";
        lock (_lock) _log.Add(text);
        Console.WriteLine(text);
    }

    // ---- The printer: TCP on port 11108 ----

    public async Task ServeTcpAsync()
    {
        var listener = new TcpListener(IPAddress.Parse(_address), 11108);
        listener.Start();
        Log("Listening on port 11108");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                try
                {
                    using (client)
                        await HandleConnectionAsync(client.GetStream());
                }
                catch (Exception e) when (e is IOException or SocketException)
                {
                }
                catch (Exception e)
                {
                    Log("TCP connection failed: " + e.Message);
                }
            });
        }
    }

    private async Task HandleConnectionAsync(NetworkStream stream)
    {
        while (true)
        {
            var length = await ReadExactAsync(stream, 4);
            if (length == null)
                return;
            var packet = await ReadExactAsync(stream, BitConverter.ToInt32(length));
            var request = JsonNode.Parse(Encoding.UTF8.GetString(Crypt(packet, PacketKey, false)).TrimEnd('\0'))!;
            var opCode = (int)request["opCode"]!;
            var data = request["data"];
            if (opCode != 1 && !_sessions.Contains((string?)request["sessionId"] ?? ""))
            {
                Log($"Refused OpCode {opCode}: no session");
                return;
            }

            switch (opCode)
            {
                case 1: // SetSessionId
                    var session = Guid.NewGuid().ToString("N");
                    lock (_lock) _sessions.Add(session);
                    await AnswerAsync(stream, session);
                    break;
                case 2: // RefreshConfig
                    await RefreshConfigAsync(data!);
                    break;
                case 3: // GetCapabilitiesAndPlatformInfo
                    Log("Capabilities and platform info asked");
                    await AnswerAsync(stream, new JsonObject
                    {
                        ["capabilities"] = new JsonObject
                        {
                            ["fwVersion"] = "RX-2.4.1", ["serverLogout"] = true, ["downloadLogs"] = true, ["panelScanSenderSet"] = false,
                            ["coverage"] = false, ["jobArchiving"] = false
                        },
                        ["platformInfo"] = new JsonObject
                        {
                            ["version"] = 2,
                            ["platform"] = new JsonObject { ["name"] = "Ralvirix Smart Panel", ["version"] = "4.1" },
                            ["screen"] = new JsonObject { ["width"] = 1024, ["height"] = 600, ["dpi"] = 160 }
                        }
                    });
                    break;
                case 4: // JobRelease
                    await AnswerAsync(stream, Release(data!));
                    break;
                case 5: // StartExternalLogin
                    await AnswerAsync(stream, ExternalLogin(data!));
                    break;
                case 6: // StartExternalLogout
                    await AnswerAsync(stream, ExternalLogout((int)data!["userId"]!));
                    break;
                case 7: // NotifyStartJob
                    lock (_lock)
                        _jobs.Add(new JsonObject
                        {
                            ["id"] = data!["jobId"]!.ToString(), ["userId"] = (int)data["userId"]!, ["status"] = "printing",
                            ["startDate"] = DateTime.Now.ToString("s"), ["endDate"] = null
                        });
                    Log($"Printing job {data!["jobId"]} of user {data["userId"]}");
                    await ReportStatusAsync();
                    break;
                case 8: // NotifyFinishJob
                    lock (_lock)
                    {
                        foreach (var job in _jobs.Where(j => (string)j["id"]! == data!["jobId"]!.ToString() && (string)j["status"]! == "printing"))
                        {
                            job["status"] = (bool)data!["success"]! ? "finished" : "failed";
                            job["endDate"] = DateTime.Now.ToString("s");
                        }
                    }

                    Log($"Job {data!["jobId"]} finished, success: {data["success"]}");
                    await ReportStatusAsync();
                    break;
                case 9: // GetAllLog
                    Log("Log asked");
                    await AnswerAsync(stream, true);
                    await SendLogAsync(stream);
                    break;
                case 10: // UpdateLicense
                    Log($"License: special edition {data?["specialEdition"]}, warning {data?["warning"]}");
                    break;
                case 11: // GetJobs
                    await AnswerAsync(stream, Jobs(data!));
                    break;
                default:
                    Log($"Unknown OpCode {opCode}");
                    break;
            }
        }
    }

    private async Task RefreshConfigAsync(JsonNode data)
    {
        var packageInfo = data["packageInfo"]!;
        var id = (string?)packageInfo["terminalId"];
        Log($"Config received for terminal {id} (force: {data["force"]}, server {packageInfo["serverName"]}:{packageInfo["serverPort"]}, " +
            $"language {packageInfo["lang"]}, log level {packageInfo["logLevel"]}, job accounting {packageInfo["jobAccounting"]})");
        var subscribeAgain = id != _terminalId || !_subscribed;
        _terminalId = id;
        if (subscribeAgain)
        {
            // The app applies the configuration, then subscribes again with its new id.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1000);
                await SubscribeAsync();
            });
        }
    }

    private JsonObject Release(JsonNode data)
    {
        var userId = (int)data["user"]!["id"]!;
        var jobIds = data["jobIds"]?.AsArray().Select(id => (int)id!).ToList() ?? new List<int>();
        if (_userId != null && _userId != userId)
            return Result(InteractiveSessionInProgress, $"The session of user {_userId} is in progress");
        if (jobIds.Count == 0)
            return Result(InvalidOperation, "No jobs to release");
        lock (_lock)
        {
            foreach (var jobId in jobIds)
                _jobs.Add(new JsonObject { ["id"] = jobId.ToString(), ["userId"] = userId, ["status"] = "released", ["startDate"] = DateTime.Now.ToString("s"), ["endDate"] = null });
        }

        Log($"Released jobs {string.Join(",", jobIds)} of user {userId}");
        return Result(0, null);
    }

    private JsonObject ExternalLogin(JsonNode data)
    {
        if (_userId != null)
            return Result(InteractiveSessionInProgress, $"The session of user {_userId} is in progress");
        // The reference token names the user whose session starts: its digits are the user's id.
        var token = (string?)data["reference_token"] ?? "";
        _userId = int.TryParse(new string(token.Where(char.IsDigit).ToArray()), out var id) ? id : 0;
        Log($"User {_userId} logged in by an external session");
        _ = ReportStatusAsync();
        return Result(0, null);
    }

    private JsonObject ExternalLogout(int userId)
    {
        if (_userId != userId)
            return Result(Error, $"No session of user {userId}");
        _userId = null;
        Log($"User {userId} logged out");
        _ = ReportStatusAsync();
        return Result(0, null);
    }

    private JsonArray Jobs(JsonNode filter)
    {
        lock (_lock)
        {
            IEnumerable<JsonObject> jobs = _jobs;
            if (filter["userId"] is { } userId && int.TryParse(userId.ToString(), out var user))
                jobs = jobs.Where(j => (int)j["userId"]! == user);
            if ((string?)filter["status"] is { } status)
                jobs = jobs.Where(j => (string)j["status"]! == status);
            jobs = jobs.Skip((int?)filter["offset"] ?? 0).Take((int?)filter["limit"] ?? int.MaxValue);
            return new JsonArray(jobs.Select(j => j.DeepClone()).ToArray());
        }
    }

    private static JsonObject Result(int result, string? description) => new() { ["result"] = result, ["description"] = description };

    private static async Task AnswerAsync(Stream stream, JsonNode? value)
    {
        var bytes = Crypt(Encoding.UTF8.GetBytes(new JsonObject { ["value"] = value }.ToJsonString()), PacketKey, true);
        await stream.WriteAsync(BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray());
    }

    private async Task SendLogAsync(Stream stream)
    {
        string[] lines;
        lock (_lock) lines = _log.ToArray();
        var output = new MemoryStream();
        foreach (var chunk in lines.Chunk(16))
        {
            var text = Encoding.UTF8.GetBytes(string.Join("\n", chunk) + "\n");
            var compressed = new MemoryStream();
            compressed.Write(BitConverter.GetBytes(text.Length));
            using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal, true))
                deflate.Write(text);
            var block = Crypt(compressed.ToArray(), CommonKey, true);
            output.Write(LogHeader);
            output.Write(BitConverter.GetBytes(block.Length));
            output.Write(block);
        }

        output.Write(LogHeader);
        output.Write(BitConverter.GetBytes(0));
        await stream.WriteAsync(output.ToArray());
    }

    private static byte[] Crypt(byte[] data, byte[] key, bool encrypt)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return encrypt ? aes.EncryptEcb(data, PaddingMode.Zeros) : aes.DecryptEcb(data, PaddingMode.Zeros);
    }

    private static async Task<byte[]> ReadExactAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0)
                return null;
            read += n;
        }

        return buffer;
    }

    // ---- The embedded terminal app: the package's /tws ----

    public async Task RunTerminalAppAsync()
    {
        var uri = new UriBuilder(_packageUrl) { Scheme = "ws", Path = "tws" }.Uri;
        while (true)
        {
            try
            {
                _socket = new ClientWebSocket();
                _socket.Options.SetRequestHeader("X-Forwarded-For", _address);
                _subscribed = false;
                await _socket.ConnectAsync(uri, CancellationToken.None);
                Log($"Terminal app connected to {uri}");
                await SubscribeAsync();
                using var pinging = new CancellationTokenSource();
                _ = PingAsync(pinging.Token);
                await ListenAsync();
                pinging.Cancel();
                Log("Terminal app disconnected");
            }
            catch (Exception e) when (e is WebSocketException or HttpRequestException or IOException)
            {
            }

            await Task.Delay(2000);
        }
    }

    private async Task ListenAsync()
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
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return;
            }

            var message = JsonNode.Parse(text.ToString())!;
            var body = message["message"];
            switch ((int)message["opCode"]!)
            {
                case 1: // SubscribeTerminal
                    var subscribeResult = (int)body!["result"]!;
                    Log("Subscription answered: " + (subscribeResult switch
                    {
                        0 => "Ok",
                        1 => "PkgVersionMismatch",
                        2 => "ConfigurationPending",
                        3 => "NotFound",
                        4 => "WrongIp",
                        5 => "NotInitialized",
                        _ => subscribeResult.ToString()
                    }));
                    _subscribed = subscribeResult == 0;
                    if (_subscribed)
                        await ReportStatusAsync();
                    break;
                case 5: // ReportConnectionStatus
                    Log($"Connection status: hello {HelloResults[(int)body!["hello"]!]}, heartbeat {HeartbeatResults[(int)body["heartbeat"]!]}");
                    break;
                case 6: // ThemeVisualsChanged
                    Log("Theme visuals changed: reloading the theme");
                    break;
                case 7: // DiscoveryFailed
                    Log("Discovery failed");
                    break;
            }
        }
    }

    private async Task SubscribeAsync()
    {
        Log($"Subscribing as terminal {_terminalId ?? "(none)"} with version {_version}");
        await SendAsync(1, new JsonObject { ["terminalId"] = _terminalId, ["terminalVersion"] = _version });
    }

    private async Task ReportStatusAsync()
    {
        JsonObject status;
        lock (_lock)
        {
            var printing = _jobs.Where(j => (string)j["status"]! == "printing").ToList();
            status = new JsonObject
            {
                ["userId"] = _userId,
                ["idle"] = _userId == null && printing.Count == 0,
                ["jobs"] = new JsonArray(printing.Select(j => j.DeepClone()).ToArray())
            };
        }

        await SendAsync(2, status);
    }

    private async Task PingAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(10000, ct).ContinueWith(_ => { });
            if (!ct.IsCancellationRequested)
                await SendAsync(3, null);
        }
    }

    private async Task SendAsync(int opCode, JsonNode? message)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (_socket is not { State: WebSocketState.Open })
                return;
            var packet = new JsonObject { ["opCode"] = opCode, ["requestId"] = Guid.NewGuid().ToString(), ["message"] = message };
            await _socket.SendAsync(Encoding.UTF8.GetBytes(packet.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
