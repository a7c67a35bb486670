using System.Threading;
using System.Threading.Tasks;
using Core.Core;
using Core.Database;
using Core.Database.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ralvirix.Core
{
    public class RalvirixTerminalManager : TerminalManager
    {
        public RalvirixTerminalManager(BaseDbContextFactory dbContextFactory, ILogger<TerminalManager> logger,
            PackageManager packageManager, TerminalRegister terminalRegister, IServiceScopeFactory scopeFactory,
            IOptions<TerminalConfig> terminalConfigOptions)
            : base(dbContextFactory, logger, packageManager, terminalRegister, scopeFactory, terminalConfigOptions)
        {
        }

        /// <summary>
        /// Every terminal created here is a RalvirixTerminal, the type the database context maps.
        /// </summary>
        protected override Terminal CreateTerminal(string id, TerminalModel terminalModel)
        {
            return new RalvirixTerminal { Id = id, TerminalModel = terminalModel };
        }

        /// <summary>
        /// Nothing is installed here. The call only completes a pending discovery for the printer
        /// address, if there is one.
        /// </summary>
        protected override async Task<bool> InstallTerminalPackageAsync(Terminal terminal, TerminalModel? lastTerminalModel, CancellationToken ct)
        {
            // The embedded app is already on the printer: a discovery waiting for this address is now answered.
            if (await _terminalRegister.SetDiscoveryResult(terminal.TerminalModel.PrinterAddress))
            {
                Logger.LogInformation("Discovery of terminal {} at {} completed", terminal.Id, terminal.TerminalModel.PrinterAddress);
            }

            // Always true, whether or not a discovery was waiting, so installation never fails.
            return true;
        }

        protected override Task<bool> UninstallTerminalPackageAsync(Terminal? terminal, CancellationToken ct)
        {
            // The embedded app stays on the printer; it is only no longer known to the package.
            Logger.LogInformation("Terminal {} removed from the package", terminal?.Id);
            // Reports success for any given terminal and false only when the terminal is null.
            // Nothing is removed from the printer.
            return Task.FromResult(terminal != null);
        }
    }
}
