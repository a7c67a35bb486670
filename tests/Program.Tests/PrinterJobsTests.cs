using System.Net;

namespace Program.Tests;

/// <summary>The terminal jobs, through the running service with the server and printer stand-ins.</summary>
public sealed class ActivePrinterFixture : IAsyncLifetime
{
    private readonly InstalledPackageFixture _package = new();

    public ServiceProcess Service => _package.Service;
    public PrinterProcess Printer { get; private set; }

    public async Task InitializeAsync()
    {
        await _package.InitializeAsync();
        // One printer is discovered once and shared by every test in the class. The tests
        // therefore use distinct job and user ids.
        Printer = await DiscoverAsync(Service);
    }

    /// <summary>A new printer connects without an id and is discovered, registered and made active.</summary>
    public static async Task<PrinterProcess> DiscoverAsync(ServiceProcess service)
    {
        var printer = service.StartPrinter();
        await printer.WaitForAsync("Connection status: hello Success, heartbeat Success");
        return printer;
    }

    public async Task DisposeAsync() => await _package.DisposeAsync();
}

public class PrinterJobsTests : IClassFixture<ActivePrinterFixture>
{
    private const string Json = "application/json";
    private readonly ServiceProcess _service;
    private readonly PrinterProcess _printer;
    private readonly string _terminal;

    public PrinterJobsTests(ActivePrinterFixture fixture)
    {
        _service = fixture.Service;
        _printer = fixture.Printer;
        _terminal = $"api/v2/terminal/{_printer.TerminalId}";
    }

    private Task<HttpResponseMessage> PostAsync(string path, string body) => _service.Package.PostAsync(path, ServiceProcess.Json(body));

    [Fact]
    public async Task Discovery_RegistersTheNewPrinter_AndItsStatusReachesTheServerInHeartbeats()
    {
        var output = _printer.Output;
        // Discovery passes through ConfigurationPending before the subscription is answered Ok.
        Assert.True(output.IndexOf("Subscription answered: ConfigurationPending") < output.IndexOf("Subscription answered: Ok"));
        await _service.WaitForServerAsync($"Registering a terminal at {_printer.Address} as {_printer.TerminalId}");
        await _service.WaitForServerAsync($"Hello of terminal {_printer.TerminalId}: Success");
        // Only a heartbeat that carries the printer's status adds the "idle" key.
        await ServiceProcess.WaitUntilAsync(async () => (await _service.Server.GetStringAsync("stub/terminals")).Contains("\"idle\":"), "a heartbeat with status");
    }

    [Fact]
    public async Task CreateOrUpdateTerminal_ReadsCapabilitiesAndSendsConfig_UnreachablePrinterIs500()
    {
        var model = "{\"printerId\":1,\"printerAddress\":\"" + _printer.Address + "\",\"packageUrl\":\"" + _service.Package.BaseAddress +
                    "\",\"loginMethod\":1,\"loginMethodSimple\":256,\"idleTimeout\":30,\"guestLogin\":\"false\",\"offlineLogin\":{\"enabled\":true,\"sync\":{\"enabled\":false}},\"localSpool\":{\"enabled\":false}}";
        // The printer is shared, so only a config beyond this baseline comes from this update.
        var configs = ServiceProcess.CountOf(_printer.Output, "Config received");

        var updated = await _service.Package.PutAsync(_terminal, ServiceProcess.Json(model));
        var unreachable = await _service.Package.PutAsync("api/v2/terminal/900", ServiceProcess.Json(model.Replace(_printer.Address, "127.0.0.254")));

        Assert.Equal(HttpStatusCode.Created, updated.StatusCode);
        Assert.Contains("\"fwVersion\":\"RX-2.4.1\"", await updated.Content.ReadAsStringAsync());
        await _printer.WaitForAsync("Config received", configs + 1);
        Assert.Equal(HttpStatusCode.InternalServerError, unreachable.StatusCode);
        Assert.Contains("Terminal 900 could not return capabilities and platform info.", await unreachable.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task StartJob_NotifiesThePrinterAndAnswersThePjlLines_UnknownTerminalIs404()
    {
        var started = await PostAsync($"{_terminal}/release/12345/start", "{\"user\":{\"id\":42},\"job\":{\"projectId\":7}}");
        var unknown = await PostAsync("api/v2/terminal/999/release/1/start", "{\"user\":{\"id\":42},\"job\":{\"projectId\":7}}");

        // Job 12345 is 9IX in base 36, user 42 is 16 (1·36+6), and project 7 is 7. The quotes are
        // escaped because the lines come inside a JSON body.
        Assert.Contains("@PJL SET BILLINGCODE = \\\"FennoNo_9IX_16_7\\\"", await started.Content.ReadAsStringAsync());
        await _printer.WaitForAsync("Printing job 12345 of user 42");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // Ends job 12345 on the printer that the other tests in this class share.
        await PostAsync($"{_terminal}/release/12345/finish", "{\"success\":true}");
    }

    [Fact]
    public async Task FinishJob_IsReportedToThePrinter()
    {
        await PostAsync($"{_terminal}/release/501/start", "{\"user\":{\"id\":8},\"job\":{\"projectId\":0}}");

        Assert.Equal(HttpStatusCode.OK, (await PostAsync($"{_terminal}/release/501/finish", "{\"success\":false}")).StatusCode);
        await _printer.WaitForAsync("Job 501 finished, success: false");
    }

    [Fact]
    public async Task ReleaseJobs_ThePrintersAnswerDecides()
    {
        var released = await PostAsync($"{_terminal}/release", "{\"user\":{\"id\":3},\"jobIds\":[31,32]}");
        // An empty job list goes through to the printer, whose refusal becomes the 400.
        var refused = await PostAsync($"{_terminal}/release", "{\"user\":{\"id\":3},\"jobIds\":[]}");

        Assert.Equal(HttpStatusCode.OK, released.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("No jobs to release", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TerminalJobs_ListsWhatThePrinterRecorded()
    {
        await PostAsync($"{_terminal}/release", "{\"user\":{\"id\":77},\"jobIds\":[771]}");

        var jobs = await _service.Package.GetStringAsync($"{_terminal}/jobs?userId=77&status=released");

        // Matched as the printer writes the record, with a space after the colon. User 3's jobs
        // from the other release test must be filtered out.
        Assert.Contains("\"id\": \"771\"", jobs);
        Assert.DoesNotContain("\"userId\": 3", jobs);
    }

    [Fact]
    public async Task DownloadLog_StreamsThePrintersLog()
    {
        var log = await _service.Package.GetStringAsync($"{_terminal}/log");

        // The printer's log lines carry its address prefix, so this proves the log came from this
        // printer.
        Assert.Contains($"[printer {_printer.Address}] Listening on port 11108", log);
        Assert.Contains("Subscription answered: Ok", log);
    }

    [Fact]
    public async Task ExternalLoginAndLogout_StartAndEndTheUsersSessionOnThePrinter()
    {
        Assert.Equal(HttpStatusCode.OK, (await PostAsync($"{_terminal}/user/login", "{\"reference_token\":\"user-64\",\"token_type\":\"ref\",\"expires_in\":\"60\"}")).StatusCode);
        await _printer.WaitForAsync("User 64 logged in by an external session");
        // The logged-in user must show up in a later heartbeat as interactiveUserId.
        await ServiceProcess.WaitUntilAsync(async () => (await _service.Server.GetStringAsync("stub/terminals")).Contains("\"interactiveUserId\":64"), "the user in a heartbeat");

        Assert.Equal(HttpStatusCode.OK, (await PostAsync($"{_terminal}/user/logout", "{\"userId\":64}")).StatusCode);
        // Once the session has ended, a second logout of the same user is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync($"{_terminal}/user/logout", "{\"userId\":64}")).StatusCode);
        await _printer.WaitForAsync("User 64 logged out");
    }

    [Fact]
    public async Task ServerMessages_ReachThePrinter()
    {
        await _service.Server.PutAsync("stub/config/license", ServiceProcess.Json("{\"specialEdition\":\"EDU\",\"warning\":\"expires\"}"));
        await _service.Server.PostAsync("stub/publish/terminal.themeVisualsChanged", null);

        await _printer.WaitForAsync("License: special edition EDU, warning expires");
        await _printer.WaitForAsync("Theme visuals changed: reloading the theme");
    }
}
