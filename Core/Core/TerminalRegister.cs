using System.Collections.Concurrent;
using Core.Network;
using TerminalConnection = Core.Network.TerminalConnection;
using Core.Utils;
using Flurl;
using Microsoft.Extensions.Logging;
using Nito.AsyncEx;

namespace Core.Core;

/// <summary>
/// Holds each connection in one of two maps, waiting or active, keyed by terminal id. Methods that
/// need both take the active lock first, then the waiting lock. Keep that order so two callers
/// cannot each hold one lock and wait for the other.
/// </summary>
public class TerminalRegister
{
    public delegate void ActiveTerminalsStatusChangedEventHandler(object sender);

    private readonly Dictionary<string, TerminalConnection.TerminalConnection> _activeTerminals = new();
    /// <summary>
    /// Auto-reset: each Set releases one poller. It is set whenever the waiting map may be
    /// non-empty.
    /// </summary>
    private readonly Nito.AsyncEx.AsyncAutoResetEvent _hasMoreWaitingTerminals;
    private readonly ILogger<TerminalRegister> _logger;
    /// <summary>
    /// At most one pending discovery per address.
    /// </summary>
    private readonly TaskCompletionList<object> _discoveryTasks;
    private readonly Dictionary<string, TerminalConnection.TerminalConnection> _waitingTerminals = new();
    private readonly SemaphoreSlim _waitingTerminalsLock = new(1);
    private readonly SemaphoreSlim _activeTerminalsLock = new(1);
    private readonly FennoNoService _service;

    public TerminalRegister(ILogger<TerminalRegister> logger, FennoNoService service)
    {
        _logger = logger;
        _service = service;
        _hasMoreWaitingTerminals = new AsyncAutoResetEvent();
        _discoveryTasks = new TaskCompletionList<object>();
    }

    public event ActiveTerminalsStatusChangedEventHandler? ActiveTerminalsStatusChanges;

    public void TerminalActiveStatusHasChanged()
    {
        ActiveTerminalsStatusChanges?.Invoke(this);
    }

    public async Task AddWaitingTerminals(IEnumerable<TerminalConnection.TerminalConnection> terminalConnections,
        CancellationToken cts = default)
    {
        await _waitingTerminalsLock.WaitAsync(cts);
        try
        {
            // A later connection with the same id replaces the earlier one. The signal is set even
            // for an empty sequence.
            foreach (var terminalConnection in terminalConnections)
                _waitingTerminals[terminalConnection.TerminalId] = terminalConnection;

            _hasMoreWaitingTerminals.Set();
        }
        finally
        {
            _waitingTerminalsLock.Release();
        }
    }

    public async Task AddWaitingTerminal(TerminalConnection.TerminalConnection terminalConnection,
        CancellationToken cts = default)
    {
        await _waitingTerminalsLock.WaitAsync(cts);
        try
        {
            _waitingTerminals[terminalConnection.TerminalId] = terminalConnection;
            _hasMoreWaitingTerminals.Set();
        }
        finally
        {
            _waitingTerminalsLock.Release();
        }
    }

    /// <summary>
    /// Waits for the signal before taking the lock. The result can still be empty, for example
    /// after a removal, or when maxSize is zero or less. Dictionary order decides which entries are
    /// taken.
    /// </summary>
    public async Task<TerminalConnection.TerminalConnection[]> PollWaitingTerminalsAsync(int maxSize,
        CancellationToken cts = default)
    {
        await _hasMoreWaitingTerminals.WaitAsync(cts);
        await _waitingTerminalsLock.WaitAsync(cts);
        try
        {
            var terminals = _waitingTerminals.Values.Take(maxSize).ToArray();
            foreach (var terminal in terminals)
                _waitingTerminals.Remove(terminal.TerminalId);
            // With 5 waiting and maxSize 2, 2 are returned and the signal is set again so the next
            // poll takes the other 3 without blocking.
            if (_waitingTerminals.Count > 0) _hasMoreWaitingTerminals.Set();

            return terminals;
        }
        finally
        {
            _waitingTerminalsLock.Release();
        }
    }

    /// <summary>
    /// Overwrites any connection with the same id and does not touch the waiting map. Each call
    /// subscribes another handler to the connection's status event.
    /// </summary>
    public async Task AddActiveTerminal(TerminalConnection.TerminalConnection newActiveTerminal,
        CancellationToken cts = default)
    {
        _logger.LogInformation("Adding active terminal: {TerminalId}", newActiveTerminal.TerminalId);
        await _activeTerminalsLock.WaitAsync(cts);
        try
        {
            _activeTerminals[newActiveTerminal.TerminalId] = newActiveTerminal;
            newActiveTerminal.TerminalStatusChanged += sender => ActiveTerminalsStatusChanges?.Invoke(this);
            ActiveTerminalsStatusChanges?.Invoke(this);
        }
        finally
        {
            _activeTerminalsLock.Release();
        }
    }

    /// <summary>
    /// The waiting map is checked first, so an id present in both returns the waiting connection.
    /// Returns null when neither map has it.
    /// </summary>
    public async Task<TerminalConnection.TerminalConnection?> GetTerminalAsync(string id,
        CancellationToken cts = default)
    {
        await _activeTerminalsLock.WaitAsync(cts);
        var waitingLockTaken = false;
        try
        {
            await _waitingTerminalsLock.WaitAsync(cts);
            waitingLockTaken = true;
            if (_waitingTerminals.TryGetValue(id, out var waitingTerminalConnection)) return waitingTerminalConnection;

            if (_activeTerminals.TryGetValue(id, out var activeTerminalConnection)) return activeTerminalConnection;
        }
        finally
        {
            _activeTerminalsLock.Release();
            // waitingLockTaken stops a release of the waiting lock when cancellation hit its
            // WaitAsync.
            if (waitingLockTaken) _waitingTerminalsLock.Release();
        }

        return null;
    }

    /// <summary>
    /// Returns a copy, so callers can iterate without holding the lock.
    /// </summary>
    public async Task<Dictionary<string, TerminalConnection.TerminalConnection>> GetActiveTerminals(
        CancellationToken cts = default)
    {
        await _activeTerminalsLock.WaitAsync(cts);
        try
        {
            return _activeTerminals.ToDictionary(pair => pair.Key, pair => pair.Value);
        }
        finally
        {
            _activeTerminalsLock.Release();
        }
    }

    public async Task<Dictionary<string, TerminalConnection.TerminalConnection>> GetWaitingTerminals(
        CancellationToken cts = default)
    {
        await _waitingTerminalsLock.WaitAsync(cts);
        try
        {
            return _waitingTerminals.ToDictionary(pair => pair.Key, pair => pair.Value);
        }
        finally
        {
            _waitingTerminalsLock.Release();
        }
    }

    /// <summary>
    /// Removes only when the stored instance is this exact object, so a newer connection registered
    /// under the same id stays.
    /// </summary>
    public async Task RemoveTerminalAsync(TerminalConnection.TerminalConnection terminalConnection,
        CancellationToken cts = default)
    {
        await _activeTerminalsLock.WaitAsync(cts);
        var waitingLockTaken = false;
        try
        {
            await _waitingTerminalsLock.WaitAsync(cts);
            waitingLockTaken = true;
            if (_waitingTerminals.TryGetValue(terminalConnection.TerminalId, out var value) &&
                value == terminalConnection)
                _waitingTerminals.Remove(terminalConnection.TerminalId);

            if (_activeTerminals.TryGetValue(terminalConnection.TerminalId, out var activeTerminal) &&
                activeTerminal == terminalConnection) _activeTerminals.Remove(terminalConnection.TerminalId);
        }
        finally
        {
            _activeTerminalsLock.Release();
            if (waitingLockTaken) _waitingTerminalsLock.Release();
        }
    }

    /// <summary>
    /// Moves every active connection back to waiting, with Hello set to Unknown and Heartbeat set
    /// to Success. Same-id waiting entries are overwritten. A null ConnectionStatus throws partway
    /// through.
    /// </summary>
    public async Task ResetActiveTerminals(CancellationToken cts = default)
    {
        await _activeTerminalsLock.WaitAsync(cts);
        var waitingLockTaken = false;
        try
        {
            await _waitingTerminalsLock.WaitAsync(cts);
            waitingLockTaken = true;
            foreach (var terminal in _activeTerminals.Values)
            {
                terminal.ConnectionStatus!.Hello = Network.Model.HelloResultResult.Unknown;
                terminal.ConnectionStatus.Heartbeat = Network.Model.HeartbeatResult.Success;
                _waitingTerminals[terminal.TerminalId] = terminal;
            }

            _activeTerminals.Clear();
            _hasMoreWaitingTerminals.Set();
        }
        finally
        {
            _activeTerminalsLock.Release();
            if (waitingLockTaken) _waitingTerminalsLock.Release();
        }
    }

    /// <summary>
    /// Closes the matching connections while both locks are held. It does not remove them from
    /// either map.
    /// </summary>
    public async Task ReconnectTerminal(string id, CancellationToken cts = default)
    {
        await _activeTerminalsLock.WaitAsync(cts);
        var waitingLockTaken = false;
        try
        {
            await _waitingTerminalsLock.WaitAsync(cts);
            waitingLockTaken = true;
            var found = false;
            if (_activeTerminals.TryGetValue(id, out var activeTerminal))
            {
                _logger.LogDebug("Terminating connection for active terminal {TerminalId}", id);
                found = true;
                await activeTerminal.CloseAsync();
            }

            if (_waitingTerminals.TryGetValue(id, out var waitingTerminal))
            {
                _logger.LogDebug("Terminating connection for waiting terminal {TerminalId}", id);
                found = true;
                await waitingTerminal.CloseAsync();
            }

            if (!found) _logger.LogInformation("Terminal {TerminalId} not found. Reconnect will be ignored.", id);
        }
        finally
        {
            _activeTerminalsLock.Release();
            if (waitingLockTaken) _waitingTerminalsLock.Release();
        }
    }

    /// <summary>
    /// Blocks the calling thread on the lock, unlike the async members.
    /// </summary>
    public bool IsTerminalActive(string id)
    {
        _activeTerminalsLock.Wait();
        try
        {
            return _activeTerminals.ContainsKey(id);
        }
        finally
        {
            _activeTerminalsLock.Release();
        }
    }

    /// <summary>
    /// Returns true only when SetDiscoveryResult completes the entry within the wait. It returns
    /// false when a discovery for the address is already running, on timeout, or on any error. Only
    /// the timeout ends the wait, because the token is None.
    /// </summary>
    public async Task<bool> DiscoveryTerminalAsync(string address)
    {
        try
        {
            var created = await _discoveryTasks.CreateTaskAsync(address);

            if (!created)
            {
                _logger.LogInformation("Another discovery is running for this device ({Address}).", address);
                return false;
            }

            await _service.DiscoverTerminalAsync(address);
            await _discoveryTasks.WaitForCompletionAsync(address, 60, CancellationToken.None);
            return true;
        }
        catch (TimeoutException e)
        {
            _logger.LogError(e, "Timeout waiting for response. (60s)");
            await _discoveryTasks.TryRemoveAsync(address);
            return false;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred during discovery.");
            await _discoveryTasks.TryRemoveAsync(address);
            return false;
        }
    }

    public async Task<bool> SetDiscoveryResult(string address)
    {
        // The result value is null; only completion matters.
        return await _discoveryTasks.SetResultAsync(address, null);
    }
}
