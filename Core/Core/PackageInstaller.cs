using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Core.Core;

/// <summary>
/// Contains tasks that have to be done after the package has been installed or updated.
/// </summary>
public class PackageInstaller : IPackageInstaller
{
    /// <summary>
    /// TM to reset
    /// </summary>
    private readonly ITerminalManager _terminalManager;

    /// <summary>
    /// Creates the installer
    /// </summary>
    /// <param name="terminalManager">Terminal manager from DI</param>
    /// <param name="logger">Logger instance from DI</param>
    public PackageInstaller(ITerminalManager terminalManager, ILogger<PackageInstaller> logger)
    {
        _terminalManager = terminalManager;
    }

    /// <summary>
    /// Called after the installation has been completed
    /// </summary>
    public Task InstallAsync()
    {
        // Nothing needs doing after a fresh install.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called after an update has finished
    /// </summary>
    public async Task UpdateAsync()
    {
        // Every terminal is reset after an update. CancellationToken.None keeps the reset from
        // being cut short.
        await _terminalManager.ResetAllAsync(CancellationToken.None);
    }
}
