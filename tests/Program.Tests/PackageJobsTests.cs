using System.Net;
using System.Net.Http.Headers;

namespace Program.Tests;

/// <summary>The package and server jobs, through the running service talking to the FennoNo server stand-in.</summary>
public sealed class InstalledPackageFixture : IAsyncLifetime
{
    public ServiceProcess Service { get; } = new();

    public async Task InitializeAsync()
    {
        await Service.StartAsync();
        (await Service.InstallPackageAsync(HttpMethod.Post)).EnsureSuccessStatusCode();
        // Splitting the list on commas gives three entries only once all three topics are
        // subscribed. An empty list still splits into one entry.
        await ServiceProcess.WaitUntilAsync(async () => (await Service.Server.GetStringAsync("stub/subscriptions")).Split(',').Length == 3,
            "the three subscriptions");
    }

    public async Task DisposeAsync() => await Service.DisposeAsync();
}

public class PackageJobsTests : IClassFixture<InstalledPackageFixture>
{
    private readonly ServiceProcess _service;

    public PackageJobsTests(InstalledPackageFixture fixture)
    {
        _service = fixture.Service;
    }

    [Fact]
    public async Task InstallPackage_InitialisesAgainstTheServerAndRegistersTheService()
    {
        var subscriptions = await _service.Server.GetStringAsync("stub/subscriptions");
        Assert.Contains("settings.change", subscriptions);
        Assert.Contains("license.change", subscriptions);
        Assert.Contains("terminal.themeVisualsChanged", subscriptions);
        await _service.WaitForServerAsync("GET /api/v3/certificates/ca");
        await _service.WaitForLogAsync("Service ralvirix-1 will be registered");
    }

    [Fact]
    public async Task UpdatePackage_StoresItAndInitialisesAgain()
    {
        // This class shares one service, so earlier config fetches are already in the output. Only
        // a fetch after this baseline proves that the update initialised again.
        var configCalls = ServiceProcess.CountOf(_service.ServerOutput, "GET /api/v3/server/config");

        Assert.Equal(HttpStatusCode.OK, (await _service.InstallPackageAsync(HttpMethod.Put)).StatusCode);

        await ServiceProcess.WaitUntilAsync(() => Task.FromResult(
            ServiceProcess.CountOf(_service.ServerOutput, "GET /api/v3/server/config") > configCalls), "the config fetched again");
        // Initialising again reuses the websocket client that is already open.
        await _service.WaitForLogAsync("Websocket client already initialized!");
    }

    [Fact]
    public async Task Maintenance_Answers200()
    {
        Assert.Equal(HttpStatusCode.OK, (await _service.Package.PostAsync("api/v2/package/maintenance", null)).StatusCode);
    }

    [Fact]
    public async Task ScanSubmit_SavesTheFilesAndForwardsTheirPaths()
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent("{\"profile\":{\"fields\":{\"1\":\"a\"},\"privates\":[],\"format\":\"pdf\"},\"userId\":5,\"terminalId\":\"101\"}"), "dataDescription" },
            { new ByteArrayContent("scanned page"u8.ToArray()) { Headers = { ContentType = new MediaTypeHeaderValue("application/pdf") } }, "file", "page.pdf" }
        };

        Assert.Equal(HttpStatusCode.OK, (await _service.Package.PostAsync("api/v2/scan/7/submit", form)).StatusCode);

        var recorded = await _service.Server.GetStringAsync("stub/recorded");
        var path = System.Text.RegularExpressions.Regex.Match(recorded, "file:///(/[^\"]+\\.pdf)").Groups[1].Value;
        // The scan profile comes from the route segment 7, not from the form.
        Assert.Contains("\"scanProfile\":\"7\"", recorded);
        Assert.Equal("scanned page", await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task ScanSubmit_WithoutDataDescription_Answers400()
    {
        // The form has a part, but none named dataDescription.
        var form = new MultipartFormDataContent { { new StringContent("x"), "other" } };

        Assert.Equal(HttpStatusCode.BadRequest, (await _service.Package.PostAsync("api/v2/scan/7/submit", form)).StatusCode);
    }

    [Fact]
    public async Task ServerMessages_AreProcessedPerTopic()
    {
        // Baseline for the same reason as in the update test. Each of the two changes must add a
        // config fetch.
        var configCalls = ServiceProcess.CountOf(_service.ServerOutput, "GET /api/v3/server/config");

        await _service.Server.PostAsync("stub/publish/settings.change", null);
        await _service.Server.PutAsync("stub/config/license", ServiceProcess.Json("{\"specialEdition\":\"EDU\",\"warning\":null}"));
        await _service.Server.PostAsync("stub/publish/terminal.themeVisualsChanged", null);

        await _service.WaitForLogAsync("Processing settings.change");
        // No printer is started in this class, so the license goes to 0 terminals.
        await _service.WaitForLogAsync("Updating license for 0 terminals");
        await _service.WaitForLogAsync("Processing terminal.themeVisualsChanged");
        await ServiceProcess.WaitUntilAsync(() => Task.FromResult(
            ServiceProcess.CountOf(_service.ServerOutput, "GET /api/v3/server/config") >= configCalls + 2), "config fetched for both changes");
    }
}
