/*
 * Runs service registration commands by launching bin\cli.bat under the given root folder in a
 * hidden window and waiting for it to exit. The base class builds the argument text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Core.Service;

public class CliServiceRegisterer : ServiceRegistererBase
{
    private readonly string _phpCliLocation;

    public CliServiceRegisterer(string pathToRoot, ILogger<CliServiceRegisterer> logger) : base(logger)
    {
        // A null or empty root leaves the path empty, which makes every later command a no-op.
        _phpCliLocation = string.IsNullOrEmpty(pathToRoot) ? string.Empty : System.IO.Path.Combine(pathToRoot, @"bin\cli.bat");
    }

    protected override async Task RunCommandAsync(string arguments, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_phpCliLocation))
        {
            return;
        }
        
        _logger.LogDebug("Calling cli.bat with arguments {}", arguments);
        
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _phpCliLocation,
                Arguments = arguments,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });
            
            if (process != null)
            {
                await process.WaitForExitAsync(ct);
            }
        }
        catch (Exception e)
        {
            // Start failures and cancellation of the wait are only logged, so callers never see
            // them.
            _logger.LogWarning(e, "Unable to perform cli.bat command with arguments {}", arguments);
        }
    }
}
