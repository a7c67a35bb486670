using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Program.Tests;

/// <summary>
/// The package (Ralvirix.dll in debug mode) and the FennoNo server stand-in, each started as its own process
/// on free loopback ports, with a data folder of their own.
/// </summary>
public sealed class ServiceProcess : IAsyncDisposable
{
    public const string ClientId = "ralvirix-terminals";
    public const string Secret = "ralvirix-secret";

    private readonly StringBuilder _serverOutput = new();
    private Process _server;
    private Process _service;

    public ServiceProcess()
    {
        // Each instance has its own folder, so services in parallel tests share no data, log or
        // database.
        WorkDir = Directory.CreateTempSubdirectory("ralvirix-").FullName;
        ServerPort = FreePort();
        PackagePort = FreePort();
        Package = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{PackagePort}/") };
        Server = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ServerPort}/") };
    }

    public string WorkDir { get; }
    public int ServerPort { get; }
    public int PackagePort { get; }
    public HttpClient Package { get; }
    public HttpClient Server { get; }
    public string DataDir => Path.Combine(WorkDir, "data");
    public string LogFile => Path.Combine(DataDir, "Logs", "Terminals", "Ralvirix_1.0_default", "terminal.log");
    public string DatabaseFile => Path.Combine(DataDir, "Terminals", "Ralvirix_1.0_default", "database.fdb");
    public string ServerOutput { get { lock (_serverOutput) return _serverOutput.ToString(); } }

    public static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The tests must run from below the folder that holds Program.sln. Otherwise Parent
            // becomes null and the loop fails.
            while (!File.Exists(Path.Combine(dir.FullName, "Program.sln")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }

    private static string Configuration => new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public async Task StartAsync(bool withServer = true)
    {
        Directory.CreateDirectory(DataDir);
        var settings = await File.ReadAllTextAsync(Path.Combine(Root, "Ralvirix", "appsettings.Development.json"));
        // Every path in the settings is moved into this instance's data folder.
        await File.WriteAllTextAsync(Path.Combine(WorkDir, "appsettings.Development.json"), settings.Replace("/tmp/ralvirix", DataDir));
        await File.WriteAllTextAsync(Path.Combine(DataDir, "services.ini"), $"[Services]\nproxy.port={ServerPort}\n");
        // The server is started once and kept across restarts of the service.
        if (withServer && _server == null)
        {
            _server = Start(Path.Combine(Root, "stubs", "FennoNoServer", "bin", Configuration, "net10.0", "FennoNoServer.dll"),
                $"--urls http://127.0.0.1:{ServerPort} --PackageUrl http://127.0.0.1:{PackagePort}", line =>
                {
                    // Output events arrive on other threads, hence the lock that ServerOutput
                    // takes as well.
                    lock (_serverOutput) _serverOutput.AppendLine(line);
                });
        }

        // The service's console output is dropped. Its log is read from terminal.log instead.
        _service = Start(Path.Combine(Root, "Ralvirix", "bin", Configuration, "net10.0", "Ralvirix.dll"), $"-m debug -p {PackagePort}", _ => { });
        await WaitUntilAnswersAsync(Package, "api/v2/qr");
        if (withServer)
            await WaitUntilAnswersAsync(Server, "stub/recorded");
    }

    private static Task WaitUntilAnswersAsync(HttpClient client, string path) => WaitUntilAsync(async () =>
    {
        try
        {
            // Any HTTP answer, even an error status, means the port is up. Only a failed
            // connection retries.
            await client.GetAsync(path);
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }, client.BaseAddress + path);

    public Task<HttpResponseMessage> InstallPackageAsync(HttpMethod method, string secret = Secret)
    {
        // The secret can be replaced so that a test can install credentials the server refuses.
        var body = $"{{\"clientId\":\"{ClientId}\",\"secret\":\"{secret}\",\"fennoNoUrl\":\"http://127.0.0.1:{ServerPort}\"," +
                   "\"scope\":\"terminal\",\"serviceRegistryReference\":\"ralvirix-1\",\"serviceUrlPrefix\":\"/terminals/\"}";
        return Package.SendAsync(new HttpRequestMessage(method, "api/v2/package") { Content = Json(body) });
    }

    public static StringContent Json(string body) => new(body, Encoding.UTF8, "application/json");

    public string Log()
    {
        // Before the service has written anything, the log reads as empty.
        if (!File.Exists(LogFile))
            return "";
        // The service keeps the log open for writing, so reading must share write and delete
        // access.
        using var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    public Task WaitForLogAsync(string text, int occurrences = 1) =>
        WaitUntilAsync(() => Task.FromResult(CountOf(Log(), text) >= occurrences), $"'{text}' in terminal.log");

    public Task WaitForServerAsync(string text) =>
        WaitUntilAsync(() => Task.FromResult(ServerOutput.Contains(text)), $"'{text}' from the server stand-in");

    /// <summary>
    /// Non-overlapping count, from the characters removed divided by the needle's length: "abab"
    /// with "ab" gives (4-0)/2 = 2. The needle must not be empty, because Replace throws on an
    /// empty one.
    /// </summary>
    public static int CountOf(string haystack, string needle) =>
        (haystack.Length - haystack.Replace(needle, "").Length) / needle.Length;

    /// <summary>
    /// Polls every 200 ms. A condition that holds on the first check returns without any delay.
    /// </summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition, string what = "the condition", int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Waited {seconds}s for {what}");
            await Task.Delay(200);
        }
    }

    /// <summary>Ctrl-C, as a user stops the debug-mode service.</summary>
    public async Task<int> InterruptAsync()
    {
        // Sends SIGINT through the kill command, so this works only where kill exists.
        Process.Start("kill", $"-INT {_service.Id}")!.WaitForExit();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // After 30 s the wait throws instead of returning an exit code.
        await _service.WaitForExitAsync(timeout.Token);
        return _service.ExitCode;
    }

    /// <summary>
    /// Static, so printers across all services in the run get distinct addresses, starting at
    /// 127.0.1.10.
    /// </summary>
    private static int _lastPrinter = 9;
    private readonly List<Process> _printers = new();

    /// <summary>The printer stand-in on a loopback address of its own, its terminal app connecting to the package.</summary>
    public PrinterProcess StartPrinter(string id = null, string version = null, string address = null)
    {
        // A given address is reused as it is, so a restarted printer keeps its address.
        var printer = new PrinterProcess(address ?? $"127.0.1.{Interlocked.Increment(ref _lastPrinter)}");
        var arguments = $"--address {printer.Address} --package {Package.BaseAddress}" + (id == null ? "" : $" --id {id}") + (version == null ? "" : $" --version {version}");
        var process = Start(Path.Combine(Root, "stubs", "Printer", "bin", Configuration, "net10.0", "Printer.dll"), arguments, printer.Add);
        lock (_printers) _printers.Add(process);
        printer.Process = process;
        return printer;
    }

    private Process Start(string dll, string arguments, Action<string> output)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                WorkingDirectory = WorkDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        // A null line marks the end of the stream.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) output(e.Data); };
        process.Start();
        // The asynchronous reads can only begin after Start.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    // Below the ephemeral range, so that no port handed out by the system to another socket is taken twice.
    private static int _lastPort = 20000 + Environment.ProcessId % 10000;

    /// <summary>
    /// Each candidate port is bound once as a probe. A port already in use throws and the next one
    /// is tried.
    /// </summary>
    private static int FreePort()
    {
        while (true)
        {
            var port = Interlocked.Increment(ref _lastPort);
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // _server is null after a start without the server, and the pattern skips it. Kill(true)
        // also ends the process's children.
        foreach (var process in _printers.Concat(new[] { _service, _server }))
        {
            if (process is { HasExited: false })
            {
                process.Kill(true);
                await process.WaitForExitAsync();
            }
        }

        try
        {
            // A folder still in use is left behind rather than failing the disposal.
            Directory.Delete(WorkDir, true);
        }
        catch (IOException)
        {
        }
    }
}

public sealed class PrinterProcess
{
    private readonly StringBuilder _output = new();

    public PrinterProcess(string address)
    {
        Address = address;
    }

    public string Address { get; }
    public Process Process { get; set; }
    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// The last match wins, so after a rediscovery this is the newest id. It is null before any
    /// config arrives.
    /// </summary>
    public string TerminalId => System.Text.RegularExpressions.Regex.Matches(Output, "Config received for terminal (\\d+)").LastOrDefault()?.Groups[1].Value;

    public void Add(string line)
    {
        lock (_output) _output.AppendLine(line);
    }

    public Task WaitForAsync(string text, int occurrences = 1) =>
        ServiceProcess.WaitUntilAsync(() => Task.FromResult(ServiceProcess.CountOf(Output, text) >= occurrences), $"'{text}' from printer {Address}");

    public void Stop()
    {
        Process.Kill();
        Process.WaitForExit();
    }
}
