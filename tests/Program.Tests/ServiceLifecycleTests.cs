using System.Net;

namespace Program.Tests;

public class ServiceLifecycleTests
{
    [Fact]
    public async Task Start_WithAStoredPackage_InitialisesItAgainstTheServer()
    {
        await using var service = new ServiceProcess();
        await service.StartAsync();
        (await service.InstallPackageAsync(HttpMethod.Post)).EnsureSuccessStatusCode();
        // Three subscriptions, one per topic.
        await service.WaitForLogAsync("Successfully subscribing a topic", 3);

        // SIGINT is a clean stop: exit code 0, with the service unregistered on the way out.
        Assert.Equal(0, await service.InterruptAsync());
        Assert.Contains("Service ralvirix-1 will be unregistered", service.Log());

        await service.StartAsync();
        // The log file is kept across the restart, so 6 is 3 from each run.
        await service.WaitForLogAsync("Successfully subscribing a topic", 6);
        Assert.True(File.Exists(service.DatabaseFile));
    }

    [Fact]
    public async Task TerminalWebsocket_BeforeThePackageIsInstalled_IsRefused()
    {
        await using var service = new ServiceProcess();
        // No server and no package, so the terminal websocket has nothing to attach to.
        await service.StartAsync(withServer: false);

        var response = await service.Package.GetAsync("tws");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        await service.WaitForLogAsync("Package not initialized, discarding connection.");
    }

    [Fact]
    public async Task InstallPackage_WithCredentialsTheServerRefuses_RetriesUntilUpdated()
    {
        await using var service = new ServiceProcess();
        await service.StartAsync();

        (await service.InstallPackageAsync(HttpMethod.Post, "wrong-secret")).EnsureSuccessStatusCode();
        await service.WaitForLogAsync("Can't get authentication token");
        await service.WaitForServerAsync("Refused credentials of client ralvirix-terminals");

        (await service.InstallPackageAsync(HttpMethod.Put)).EnsureSuccessStatusCode();
        await service.WaitForLogAsync("Successfully subscribing a topic", 3);
    }

    [Fact]
    public async Task Shutdown_DropsTheDatabase()
    {
        await using var service = new ServiceProcess();
        await service.StartAsync(withServer: false);
        Assert.True(File.Exists(service.DatabaseFile));
        // Once its port answers, the start still looks for a package in the database; a drop before that races it.
        await Task.Delay(TimeSpan.FromSeconds(1));

        Assert.Equal(HttpStatusCode.OK, (await service.Package.PostAsync("api/v2/package/shutdown", null)).StatusCode);

        // The shutdown deletes the database file before it answers.
        Assert.False(File.Exists(service.DatabaseFile));
    }
}
