using System.Net;

namespace Program.Tests;

/// <summary>The /tws subscription's branches and the terminal life cycle, each with a printer of its own.</summary>
public class PrinterConnectionTests : IClassFixture<InstalledPackageFixture>
{
    private readonly ServiceProcess _service;

    public PrinterConnectionTests(InstalledPackageFixture fixture)
    {
        _service = fixture.Service;
    }

    [Fact]
    public async Task Subscribe_WithAnotherVersion_IsAMismatch()
    {
        // The printer keeps its own address and id. Only the package version differs.
        var printer = _service.StartPrinter(version: "0.9");

        await printer.WaitForAsync("Subscription answered: PkgVersionMismatch");
    }

    [Fact]
    public async Task Subscribe_WithAnUnknownId_IsDiscoveredAgain_AndFromAnotherAddress_IsAWrongIp()
    {
        // The known id must exist first, so that the impostor's address is the only thing that
        // differs.
        var known = await ActivePrinterFixture.DiscoverAsync(_service);
        var unknown = _service.StartPrinter("998");
        var impostor = _service.StartPrinter(known.TerminalId);

        await unknown.WaitForAsync("Subscription answered: NotFound");
        await unknown.WaitForAsync("Connection status: hello Success, heartbeat Success");
        // TerminalId is read from the last config received, so after rediscovery it is the new id.
        Assert.NotEqual("998", unknown.TerminalId);
        await impostor.WaitForAsync("Subscription answered: WrongIp");
    }

    [Fact]
    public async Task NotInitializedTerminal_IsResetWhenItSubscribes()
    {
        var printer = await ActivePrinterFixture.DiscoverAsync(_service);
        printer.Stop();
        // Updated while the printer is off: the config cannot be sent and the terminal is left not initialized.
        Assert.Equal(HttpStatusCode.Created, (await _service.Server.PostAsync($"stub/terminals/{printer.TerminalId}?address={printer.Address}", null)).StatusCode);

        // Same id and same address, so the subscription cannot be answered WrongIp.
        var restarted = _service.StartPrinter(printer.TerminalId, address: printer.Address);

        await restarted.WaitForAsync("Subscription answered: NotInitialized");
        await restarted.WaitForAsync("Connection status: hello Success, heartbeat Success");
    }

    [Fact]
    public async Task ResetAndDelete_ReconfigureAndForgetTheTerminal()
    {
        var printer = await ActivePrinterFixture.DiscoverAsync(_service);
        var terminal = $"api/v2/terminal/{printer.TerminalId}";

        Assert.Equal(HttpStatusCode.OK, (await _service.Package.PostAsync($"{terminal}/reset", null)).StatusCode);
        // Counts every config this printer has received since it started, not only the one from
        // the reset.
        await printer.WaitForAsync("Config received", 3);

        var deleted = await _service.Package.DeleteAsync(terminal);
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        Assert.Contains($"Terminal {printer.TerminalId} removed from the package", await deleted.Content.ReadAsStringAsync());
        await printer.WaitForAsync("Terminal app disconnected");
        // Once the terminal is deleted it is unknown, so even its log route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _service.Package.GetAsync($"{terminal}/log")).StatusCode);
    }
}
