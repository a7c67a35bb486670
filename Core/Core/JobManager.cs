/*
 * Relays job events to a terminal. Each public method finds the terminal by id through the
 * terminal manager, opens a TCP provider that is disposed when the method returns, and sends one
 * message over it. StartJobAsync sends the start notice with the user id and the job's external
 * id, then returns the PJL commands that a subclass builds in GetPjlCommands.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Core.Controllers.DTOs;

namespace Core.Core;





public abstract class JobManager : IJobManager
{
    private readonly ITerminalManager _terminalManager;
    
    protected JobManager(ITerminalManager terminalManager)
    {
        _terminalManager = terminalManager;
    }
    
    public async Task<bool> FinishJobAsync(string terminalId, int jobId, bool success)
    {
        var terminal = await _terminalManager.FindAsync(terminalId);
        // An unknown terminal yields false here, whereas ReleaseJobsAsync and StartJobAsync throw.
        if (terminal is null)
            return false;
        
        using var tcpProvider = terminal.GetTcpProvider();
        await tcpProvider.NotifyFinishJobAsync(jobId, success);
        return true;
    }

    public async Task ReleaseJobsAsync(string terminalId, JobReleaseInputDto jobRelease, CancellationToken ct = default)
    {
        var terminal = await _terminalManager.FindAsync(terminalId, ct);
        if (terminal == null)
        {
            throw new TerminalApiException(TerminalErrorResult.NoTerminal, $"Terminal not found (id ={terminalId})");
        }
        
        using var tcpProvider = terminal.GetTcpProvider();
        var response = await tcpProvider.SendReleaseRequestAsync(jobRelease, ct);
        
        // Any result other than Success from the terminal becomes a TerminalApiException carrying
        // the response.
        if (response.Result != TerminalErrorResult.Success)
        {
            throw new TerminalApiException(response);
        }
    }

    protected abstract List<string> GetPjlCommands(int jobId, JobStartDto jobStart);
    
    public async Task<List<string>> StartJobAsync(string terminalId, int jobId, JobStartDto jobStart)
    {
        var terminal = await _terminalManager.FindAsync(terminalId);
        if (terminal == null)
            throw new System.NotSupportedException();

        using var tcpProvider = terminal.GetTcpProvider();
        await tcpProvider.NotifyStartJobAsync(jobId,  jobStart.User.Id, jobStart.Job.externalId);
        return GetPjlCommands(jobId, jobStart);
    }
}
