/*
 * A hosted service that runs two background loops on one cancellation source. The hello loop takes
 * batches of waiting terminal connections from the TerminalRegister and sends their details to
 * FennoNoService.HelloAsync. For each response it makes the connection active, deletes the
 * terminal and closes it, or queues it again. The heartbeat loop sends the status of each active
 * connection every 30 seconds, or sooner when the register signals a status change. It asks the
 * register to reconnect each terminal whose heartbeat result is not Success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Controllers.DTOs;
using Core.Core;
using Core.Database.Model;
using Core.Network.Model;
using Core.Network.TerminalConnection;
using Flurl.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Nito.AsyncEx;

namespace Core;

public class HelloService : IHostedService
{
    private readonly ILogger<HelloService> _logger;
    private readonly FennoNoService _fennoNoService;
    private readonly ITerminalManager _terminalManager;
    private readonly TerminalRegister _terminalRegister;
    private readonly TerminalConfig _terminalConfig;
    private readonly IServiceScopeFactory _scopeFactory;
    
    
    /// <summary>
    /// Both loop tasks stay null until StartAsync runs, which lets StopAsync return at once when
    /// the service never started.
    /// </summary>
    private Task? _hbWork;
    private Task? _helloWork;
    /// <summary>
    /// Linked to the host's start token, so cancelling either that token or this source stops both
    /// loops.
    /// </summary>
    private CancellationTokenSource _cts = null!;

    /// <summary>
    /// Upper bound on the number of terminals taken from the register for one hello request.
    /// </summary>
    private const int HelloBatchSize = 10;
    /// <summary>
    /// Milliseconds between heartbeats when no status change wakes the loop earlier.
    /// </summary>
    private const int HeartBeatInterval = 30_000;
    

    public HelloService(ILogger<HelloService> logger, FennoNoService fennoNoService, ITerminalManager terminalManager,
        TerminalRegister terminalRegister, IOptions<TerminalConfig> terminalConfigOptions, IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _fennoNoService = fennoNoService;
        _terminalManager = terminalManager;
        _terminalRegister = terminalRegister;
        // Throws NullReferenceException, with the parameter name as its message, when the options
        // or their Value are null.
        _terminalConfig = terminalConfigOptions?.Value ?? throw new NullReferenceException(nameof(terminalConfigOptions));
        _scopeFactory = scopeFactory;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("HelloService | Starting Service. Aborted: {}",
            cancellationToken.IsCancellationRequested);
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Both loops run on the thread pool and StartAsync does not await them, so an exception
        // that ends a loop shows only in its stored task.
        _hbWork = Task.Run(async () => await HeartBeatWork(_cts.Token), _cts.Token);
        _helloWork = Task.Run(async () => await HelloWork(_cts.Token), _cts.Token);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("HelloService | Stopping Service. Gracefully: {GracefulFlag}",
            cancellationToken.IsCancellationRequested);
        if (_hbWork == null && _helloWork == null) return;
        _cts.Cancel();
        // Task.WhenAny does not rethrow, so this returns as soon as one loop ends or the host's
        // stop token fires, without waiting for the other loop.
        await Task.WhenAny(_hbWork, _helloWork, Task.Delay(Timeout.Infinite, cancellationToken));
    }


    private async Task HelloWork(CancellationToken ctsToken)
    {
        try
        {
            _logger.LogInformation("Starting Hello Thread");
            while (!ctsToken.IsCancellationRequested)
            {
                // The half-second pause keeps the loop from spinning while the register has
                // nothing waiting.
                await Task.Delay(500, ctsToken);
                if (ctsToken.IsCancellationRequested) return;
                var waitingTerminals =
                    await _terminalRegister.PollWaitingTerminalsAsync(HelloBatchSize, ctsToken);

                if (waitingTerminals == null || waitingTerminals.Length == 0)
                    continue;
                
                var stopWatch = Stopwatch.StartNew();

                // Lets each hello response be matched back to its connection by terminal id.
                var terminalConnections = waitingTerminals.ToDictionary(connection => connection.TerminalId, x => x);
                try
                {
                    // Only terminals that FindAsync returns get a hello entry. The Select is lazy
                    // and runs when HelloAsync serializes the request.
                    var terminals = (await _terminalManager.FindAsync(terminalConnections.Keys.ToList(), ctsToken))
                        .Select(terminal => new HelloDto
                        {
                            Brand = _terminalConfig.Brand,
                            Capabilities = terminal.GetResolvedCapabilities(),
                            PlatformInfo = terminal.GetPlatformInfo(),
                            Id = terminal.Id,
                            IpAddress = terminal.TerminalModel.PrinterAddress,
                            PrinterTerminalType = _terminalConfig.TerminalType
                        });


                    var terminalsHello = await _fennoNoService.HelloAsync(terminals, ctsToken);
                    
                    var tasks = new List<Task<bool>>(); 
                    foreach (var helloResponse in terminalsHello)
                    {
                        // A response id that is not in this batch counts as a failure and is only
                        // logged.
                        if (!terminalConnections.TryGetValue(helloResponse.Id, out var terminalConnection))
                        {
                            tasks.Add(Task.FromResult(false));
                            _logger.LogWarning("Terminal with id: " + helloResponse.Id +
                                               " was not found in TerminalConnections");
                        
                            continue;
                        }

                        // The responses are processed concurrently, and each task yields true only
                        // for a successful hello.
                        tasks.Add(ProcessHelloResponse(helloResponse, terminalConnection, ctsToken));                        
                    }

                    int successCount = 0, failureCount = 0;
                    // Counts the results once every task has finished; for example, 10 responses
                    // with 7 successes log 7 successful and 3 failed.
                    foreach (var successful in await tasks.WhenAll())
                    {
                        if (successful)
                            successCount++;
                        else
                            failureCount++;
                    }

                    _logger.LogInformation(
                        "Hello processed. Successful terminals: {SuccessCount}, failed terminals: {FailureCount}, duration: {Duration} ms",
                        successCount, failureCount, stopWatch.ElapsedMilliseconds);
                }
                catch (Exception e)
                {
                    // Any failure in the lookup, the request or the processing returns the whole
                    // batch to the waiting queue. The loop then pauses 5 seconds before it polls
                    // again.
                    _logger.LogError(e, "Error processing hello, will retry. ({} terminals to retry)",
                        waitingTerminals.Length);
                    //There seems to have been a problem just now, we add back the terminals to be retried
                    await _terminalRegister.AddWaitingTerminals(waitingTerminals, ctsToken);
                    await Task.Delay(5000, ctsToken);
                }
            }
        }
        catch (TaskCanceledException e) when (ctsToken.IsCancellationRequested)
        {
            _logger.LogInformation("Hello | Heartbeat thread has been canceled.");
        }
        catch (TaskCanceledException e)
        {
            _logger.LogError(e, "HelloService | Hello thread has been unexpectedly canceled.");
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception in Hello Thread");
            throw;
        }
        finally
        {
            _logger.LogInformation("Hello Thread finished");
        }
    }

    /// <summary>
    /// Reports the hello result to the terminal first. If that report fails, the connection is
    /// closed and the hello counts as failed, whatever the result was. Otherwise Success activates
    /// the connection and refreshes its config, InvalidConfiguration deletes the terminal and
    /// closes it, and any other result queues it again.
    /// </summary>
    private async Task<bool> ProcessHelloResponse(HelloResponse helloResponse, TerminalConnection terminalConnection, CancellationToken ctsToken)
    {
        try
        {
            terminalConnection.ConnectionStatus.Hello = helloResponse.Result.Result;
            await terminalConnection.ReportConnectionStatus();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Could not deliver hello response to printer, closing connection.");
            await terminalConnection.CloseAsync();
            return false;
        }

        switch (helloResponse.Result.Result)
        {
            case HelloResultResult.Success:
                await _terminalRegister.AddActiveTerminal(terminalConnection, ctsToken);
                await _terminalManager.RefreshConfigAsync(terminalConnection.TerminalId, false, ctsToken);
                return true;
            case HelloResultResult.InvalidConfiguration:
                _logger.LogWarning("Invalid configuration of terminal {TerminalId}, removing.",
                    terminalConnection.TerminalId);
                await _terminalManager.DeleteAsync(terminalConnection.TerminalId, ctsToken);
                await terminalConnection.CloseAsync();
                return false;
            default:
                // The re-queued connection is picked up by a later poll of the hello loop, after
                // at least its half-second pause.
                await _terminalRegister.AddWaitingTerminal(terminalConnection, ctsToken);
                return false;
        }
    }

    private async Task HeartBeatWork(CancellationToken ctsToken)
    {
        var statusChangedEvent = new AsyncManualResetEvent();
        // The handler only sets the event, so several changes during one heartbeat cycle lead to a
        // single early wake-up.
        _terminalRegister.ActiveTerminalsStatusChanges += _ =>
        {
            statusChangedEvent.Set();
        };
        
        try
        {
            _logger.LogInformation("Starting Heartbeat Thread");
            while (!ctsToken.IsCancellationRequested)
            {
                // Waits for the 30-second timer or a status change, whichever comes first.
                await Task.WhenAny(Task.Delay(HeartBeatInterval, ctsToken), statusChangedEvent.WaitAsync(ctsToken));
                // Read before Reset, so that the 3-second pause at the end applies only when a
                // change woke the loop, not the timer.
                var stateChanged = statusChangedEvent.IsSet;
                statusChangedEvent.Reset();
                var activeTerminals = await _terminalRegister.GetActiveTerminals(ctsToken);
                // Nothing is sent when no terminal is active, and the loop simply waits for the
                // next cycle.
                if (activeTerminals is not { Count: > 0 })
                    continue;
                var terminals = activeTerminals.Values
                    .Select(terminalConnection => new HeartBeatDto
                    {
                        Id = terminalConnection.TerminalId,
                        Status = new HeartBeatDto.StatusDto
                        {
                            Idle = terminalConnection.TerminalStatus.Idle,
                            InteractiveUserId = terminalConnection.TerminalStatus.UserId,
                            Jobs = terminalConnection.TerminalStatus.Jobs
                        }
                    }).ToList();
                try
                {
                    var result = await _fennoNoService.HeartBeatAsync(terminals, ctsToken);
                    foreach (var heartBeatResponse in result)
                    {
                        // Each result is stored on the matching connection and reported to its
                        // terminal before any reconnect is requested.
                        activeTerminals[heartBeatResponse.Id].ConnectionStatus.Heartbeat = heartBeatResponse.Result;
                        await activeTerminals[heartBeatResponse.Id].ReportConnectionStatus();
                        if (heartBeatResponse.Result != HeartbeatResult.Success)
                        {
                            await _terminalRegister.ReconnectTerminal(heartBeatResponse.Id, ctsToken);
                        }
                    }
                }
                catch (FlurlHttpException e)
                {
                    _logger.LogWarning(e, "HelloService | HeartBeat Call threw an exception");
                    await _terminalRegister.ResetActiveTerminals(ctsToken);
                }
                
                // Give the hello task time to pickup the waiting terminals, if state has changed
                if (stateChanged)
                    await Task.Delay(3000, ctsToken);
            }
        }
        catch (TaskCanceledException e) when (ctsToken.IsCancellationRequested)
        {
            _logger.LogInformation("HelloService | Heartbeat thread has been canceled.");
        }
        catch (TaskCanceledException e)
        {
            _logger.LogError(e, "HelloService | Heartbeat thread has been unexpectedly canceled.");
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception in HeartBeat Thread");
            throw;
        }
        finally
        {
            _logger.LogInformation("HeartBeat Thread finished");
        }
    }
}
