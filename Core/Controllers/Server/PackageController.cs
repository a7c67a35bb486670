using Core.Core;
using Core.Database;
using Core.Database.Model;
using Core.Helpers;
using Core.Service;
using Core.WebSocket;
using Microsoft.AspNetCore.Mvc;

namespace Core.Controllers.Server;

[Route("api/v2/[controller]")]
[ApiController]
public class PackageController : ControllerBase
{
    private readonly PackageManager _packageManager;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PackageController> _logger;
    private readonly IWebSocketClient _webSocketClient;
    private readonly ServiceRegistry _serviceRegistry;

    public PackageController(
        PackageManager packageManager,
        IWebSocketClient webSocketClient,
        ILogger<PackageController> logger,
        IServiceScopeFactory scopeFactory,
        ServiceRegistry serviceRegistry)
    {
        _webSocketClient = webSocketClient;
        _packageManager = packageManager;
        _scopeFactory = scopeFactory;
        _serviceRegistry = serviceRegistry;
        _logger = logger;
    }


    [HttpPut]
    public async Task<IActionResult> UpdatePackage([FromBody] Package package)
    {
        await _packageManager.SetPackageAsync(package, CancellationToken.None);
        _scopeFactory.Forget(async (IPackageInstaller packageInstaller) =>
        {
            await _packageManager.InitAsync();
            await _webSocketClient.StartBackgroundTaskAsync();
            await packageInstaller.UpdateAsync();
        });

        return Ok();
    }

    [HttpPost]
    public async Task<IActionResult> InstallPackage([FromBody] Package package)
    {
        await _packageManager.SetPackageAsync(package, CancellationToken.None);
        _scopeFactory.Forget(async (IPackageInstaller packageInstaller) =>
        {
            await _packageManager.InitAsync();
            await _serviceRegistry.ReportServiceStateAsync(true);
            await _webSocketClient.StartBackgroundTaskAsync();
            await packageInstaller.InstallAsync();
        });

        return Ok();
    }

    [HttpPost("maintenance")]
    public IActionResult PerformMaintenance()
    {
        return Ok();
    }

    [HttpPost("shutdown")]
    public async Task<IActionResult> Shutdown([FromServices] BaseDbContextFactory dbContextFactory)
    {
        using var dbContext = await dbContextFactory.AcquireDbContextAsync();
        await dbContext.Context.Database.EnsureDeletedAsync();
        return Ok();
    }
}
