/*
 * Base for terminal lifecycle handling, with package install, uninstall and terminal construction
 * left to subclasses. Creation finds or builds the terminal and installs its package. For new
 * terminals it then reads capabilities and platform info over the terminal's TCP provider, pushes
 * configuration, and saves the terminal with its resulting state. Each database step acquires its
 * own context, so entities loaded in one are saved through Add or Update in another. All logging
 * goes through LoggerWrapper, whose recorded messages are returned to callers in results and in
 * InstallationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Core.Controllers.DTOs;
using Core.Database;
using Core.Database.Model;
using Core.Network;
using Core.Network.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Core.Core;

public abstract class TerminalManager : ITerminalManager
{
    protected readonly BaseDbContextFactory _dbContextFactory;
    protected readonly PackageManager _packageManager;
    protected readonly TerminalRegister _terminalRegister;
    protected readonly IServiceScopeFactory _scopeFactory;
    protected readonly TerminalConfig _terminalConfig;

    /// <summary>
    /// One wrapper per manager; nothing in this class clears its record, so the returned logs hold
    /// every message this instance has logged so far, not just those of the current call.
    /// </summary>
    protected readonly LoggerWrapper Logger;


    protected TerminalManager
    (
        BaseDbContextFactory dbContextFactory,
        ILogger<TerminalManager> logger,
        PackageManager packageManager,
        TerminalRegister terminalRegister,
        IServiceScopeFactory scopeFactory,
        IOptions<TerminalConfig> terminalConfigOptions
    )
    {
        _dbContextFactory = dbContextFactory;
        Logger = new LoggerWrapper(logger);
        _packageManager = packageManager;
        _scopeFactory = scopeFactory;
        _terminalRegister = terminalRegister;
        // A null options object or a null Value both throw here, at construction.
        _terminalConfig = terminalConfigOptions?.Value ?? throw new NullReferenceException(nameof(terminalConfigOptions));
    }

    public async Task<CreateTerminalOutputDto> CreateOrUpdateAsync(string id, TerminalModel terminalModel, CancellationToken ct)
    {
        var terminal = await FindAsync(id, ct);
        // Stays null for a new terminal; the subclass install step receives the previous model
        // when reconfiguring.
        TerminalModel? lastTerminalModel = null;
        var newTerminal = terminal == null;
        if (newTerminal)
        {
            Logger.LogInformation("Terminal {} not found; it will be created", id);
            terminal = CreateTerminal(id, terminalModel);
        }
        else
        {
            Logger.LogInformation("Terminal {} found; it will be reconfigured", id);
            lastTerminalModel = terminal!.TerminalModel;
            terminal.TerminalModel = terminalModel;
        }

        // Nothing has been saved yet at this point, so an install failure leaves no new row and no
        // change to an existing one.
        if (!await InstallTerminalPackageAsync(terminal!, lastTerminalModel, ct))
        {
            throw new InstallationException("The embedded package couldn't be installed", Logger.GetLogRecorded());
        }

        if (newTerminal)
        {
            // Only new terminals are queried here; a failure throws InstallationException before
            // anything is saved.
            await RefreshCapabilitiesAndPlatformInfoAsync(terminal, ct);
        }

        // SetupTerminal saves the terminal even when the config push fails, marking it
        // InitializationFailed instead of throwing.
        await SetupTerminal(terminal, newTerminal, true, ct);

        return new CreateTerminalOutputDto { Capabilities = terminal!.GetResolvedCapabilities(), Log = Logger.GetLogRecorded() };
    }

    public async Task<Terminal> UpdateCapabilitiesAndPlatformInfoAsync(Terminal terminal, CancellationToken ct)
    {
        try
        {
            terminal = await RefreshCapabilitiesAndPlatformInfoAsync(terminal, ct);

            using var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct);
            // Update on a fresh context marks the whole attached terminal graph as modified.
            dbContext.Context.Update(terminal);
            await dbContext.Context.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // Failures, including the InstallationException from the refresh, are only logged; the
            // same terminal object is returned, possibly with fields already changed.
            Logger.LogWarning(ex, "Could not update capabilities and platform info");
        }

        return terminal;
    }

    /// <summary>
    /// Overwrites the capabilities with what the terminal reports, stamps the configured BuildDate
    /// on them, and stores the platform info as JSON; it saves nothing. Any failure is logged and
    /// replaced by an InstallationException carrying the recorded log.
    /// </summary>
    private async Task<Terminal> RefreshCapabilitiesAndPlatformInfoAsync(Terminal terminal, CancellationToken ct)
    {
        try
        {
            using var tcpProvider = terminal.GetTcpProvider();
            var capabilitiesPlatformInfo = await tcpProvider.GetCapabilitiesAndPlatformInfo(ct);
            terminal.Capabilities = capabilitiesPlatformInfo.Capabilities;
            terminal.Capabilities.BuildDate = _terminalConfig.BuildDate;
            terminal.PlatformInfoSerialized = JsonConvert.SerializeObject(capabilitiesPlatformInfo.PlatformInfo);
            return terminal;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Terminal {} could not return capabilities and platform info.", terminal.Id);
            throw new InstallationException("Capabilities/Platform info could not be detected.", Logger.GetLogRecorded());
        }
    }

    public async Task RefreshConfigAsync(string terminalId, bool force, CancellationToken ct = default)
    {
        var terminal = await FindAsync(terminalId, ct);
        // Expects an existing id; FindAsync returns null for unknown ones.
        var address = terminal!.TerminalModel.PrinterAddress;
        Logger.LogInformation("Refreshing Config of terminal {} with IP {}", terminal.Id, address);

        using var tcpProvider = terminal.GetTcpProvider();

        try
        {
            await tcpProvider.RefreshConfigAsync(_packageManager, force, ct);
        }
        catch (Exception ex)
        {
            // Unlike SetupTerminal, a failed refresh here changes no state and saves nothing.
            Logger.LogWarning(ex, "Config refresh of terminal {} initialization failed", terminal.Id);
        }
    }

    private async Task SetupTerminal(Terminal terminal, bool newTerminal, bool forceConfig, CancellationToken ct)
    {
        var address = terminal!.TerminalModel.PrinterAddress;
        Logger.LogInformation("Initializing Terminal {} with IP {}", terminal.Id, address);

        using var tcpProvider = terminal.GetTcpProvider();

        try
        {
            // The register is notified before the config push, whatever the outcome of that push.
            _terminalRegister.TerminalActiveStatusHasChanged();
            await tcpProvider.RefreshConfigAsync(_packageManager, forceConfig, ct);
            terminal.State = TerminalState.Initialized;
        }
        catch (Exception ex)
        {
            terminal.State = TerminalState.InitializationFailed;
            Logger.LogWarning(ex, "Terminal {} initialization failed", terminal.Id);
        }
        finally
        {
            // Runs on success and on failure, so the state set above is persisted in both cases;
            // new terminals are added and existing ones updated.
            using var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct);
            if (newTerminal)
            {
                dbContext.Context.Add(terminal);
            }
            else
            {
                dbContext.Context.Update(terminal);
            }

            await dbContext.Context.SaveChangesAsync(ct);
        }
    }

    public async Task<List<string>> DeleteAsync(string terminalId, CancellationToken ct)
    {
        var terminal = await FindAsync(terminalId, ct);
        if (terminal is null)
        {
            Logger.LogError("Terminal with id {} was not found; uninstallation failed", terminalId);
            return Logger.GetLogRecorded();
        }
        
        // The row is removed before uninstalling, so a failed uninstall still leaves the terminal
        // deleted.
        using (var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct))
        {
            dbContext.Context.Terminals.Remove(terminal);
            await dbContext.Context.SaveChangesAsync(ct);
        }

        if (!await UninstallTerminalPackageAsync(terminal, ct))
        {
            // Logged only at information level; the caller gets the log just as on success.
            Logger.LogInformation("The embedded package couldn't be uninstalled");
            return Logger.GetLogRecorded();
        }

        return Logger.GetLogRecorded();
    }

    public async Task ResetAsync(string terminalId, CancellationToken ct = default)
    {
        var terminal = await FindAsync(terminalId, ct);
        // Treated as an existing terminal (Update), without forcing the config.
        await SetupTerminal(terminal!, false, forceConfig: false, ct);
    }

    public async Task ResetAllAsync(CancellationToken ct)
    {
        var activeTerminals = await _terminalRegister.GetActiveTerminals(ct);
        foreach (var terminalId in activeTerminals.Keys)
        {
            // Terminals are reset one after another. Config failures are caught inside
            // SetupTerminal, so one failing terminal does not stop the rest, but a failing save
            // does.
            await ResetAsync(terminalId, ct);
        }
    }

    public async Task<Terminal?> FindAsync(string terminalId, CancellationToken ct = default)
    {
        using var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct);
        // Including the nested paths also loads TerminalModel itself; the result is null when no
        // terminal has the id.
        return await dbContext.Context.Terminals
            .Include(x => x.TerminalModel.SnmpProfile)
            .Include(x => x.TerminalModel.Smtp)
            .Where(x => x.Id == terminalId)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<List<Terminal>> FindAsync(List<string> terminalIds, CancellationToken ct = default)
    {
        using var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct);
        // Ids with no match are simply absent from the result; an empty list gives an empty
        // result.
        return await dbContext.Context.Terminals
            .Include(x => x.TerminalModel.SnmpProfile)
            .Include(x => x.TerminalModel.Smtp)
            .Where(x => terminalIds.Contains(x.Id))
            .ToListAsync(ct);
    }

    public async Task<Terminal?> FindByAddressAsync(string terminalAddress, CancellationToken ct)
    {
        // Loads every terminal and tests them in order: an exact string match counts first,
        // otherwise the terminal's address is resolved through DNS.
        var terminals = await GetAllAsync(ct);

        return terminals
            .FirstOrDefault(terminal =>
            {
                if (terminal.TerminalModel.PrinterAddress == terminalAddress)
                {
                    return true;
                }

                try
                {
                    return Dns.GetHostAddresses(terminal.TerminalModel.PrinterAddress).Any(ipAddress => ipAddress.MapToIPv4().ToString() == terminalAddress);
                }
                catch (SocketException)
                {
                    // An unresolvable address just counts as no match.
                    return false;
                }
            });
    }

    public async Task<List<Terminal>> GetAllAsync(CancellationToken ct)
    {
        using var dbContext = await _dbContextFactory.AcquireDbContextAsync(ct);
        return await dbContext.Context.Terminals
            .Include(x => x.TerminalModel.SnmpProfile)
            .Include(x => x.TerminalModel.Smtp)
            .ToListAsync(ct);
    }

    public async Task UpdateLicenseAsync(License license)
    {
        var terminals = await GetAllAsync(CancellationToken.None);
        Logger.LogDebug("Updating license for {} terminals", terminals.Count);

        // All terminals are contacted concurrently, with no cancellation. Each failure is logged
        // and swallowed, so the returned task completes once every attempt has finished.
        await Task.WhenAll(terminals.Select(async (terminal) =>
        {
            Logger.LogDebug("Updating license for terminal #{}", terminal.Id);
            try
            {
                using var provider = terminal.GetTcpProvider();
                await provider.UpdateLicenseAsync(license);
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Could not update license for terminal #{}", terminal.Id);
            }
        }));
    }

    /// <summary>
    /// Returning false makes CreateOrUpdateAsync throw InstallationException; lastTerminalModel is
    /// null for new terminals.
    /// </summary>
    protected abstract Task<bool> InstallTerminalPackageAsync(Terminal terminal, TerminalModel? lastTerminalModel, CancellationToken ct);
    protected abstract Terminal CreateTerminal(string id, TerminalModel terminalModel);
    /// <summary>
    /// Called after the database row has already been removed.
    /// </summary>
    protected abstract Task<bool> UninstallTerminalPackageAsync(Terminal? terminal, CancellationToken ct);

    protected class LoggerWrapper : ILogger
    {
        private readonly ILogger _origin;
        private readonly List<string> _logRecorded = new List<string>();

        public LoggerWrapper(ILogger origin)
        {
            _origin = origin;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return _origin.BeginScope(state);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return _origin.IsEnabled(logLevel);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Locked because UpdateLicenseAsync logs from concurrent tasks. Only the formatted
            // message is kept, and it is recorded regardless of the inner logger's level
            // filtering.
            lock (_logRecorded) _logRecorded.Add(formatter(state, exception));
            _origin.Log(logLevel, eventId, state, exception, formatter);
        }

        public List<string> GetLogRecorded()
        {
            // Returns the live list, not a copy, and reads it without the lock.
            return _logRecorded;
        }
    }
}
