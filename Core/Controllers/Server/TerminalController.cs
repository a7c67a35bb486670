using System.Net.WebSockets;
using System.Text.Json;
using Core.Core;
using Core.Network;
using Core.Controllers.DTOs;
using Core.Database.Model;
using Core.Helpers;
using Core.Network.Model;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Core.Controllers.Server;

/// <summary>
/// Endpoints for installing, removing and driving terminals and their print jobs.
/// </summary>
[Route("api/v2/[controller]")]
public class TerminalController : Controller
{
    private readonly AppSettingsConfig _appSettings;
    private readonly IJobManager _jobManager;
    private readonly ILogger<TerminalController> _logger;
    private readonly TerminalRegister _terminalRegister;
    private readonly ITerminalManager _terminalManager;
    private readonly ServerConfigStore _serverConfigStore;


    public TerminalController(
        ITerminalManager terminalManager,
        ILogger<TerminalController> logger,
        IJobManager jobManager,
        IOptions<AppSettingsConfig> appSettings,
        ServerConfigStore serverConfigStore,
        TerminalRegister terminalRegister)
    {
        _terminalManager = terminalManager;
        _logger = logger;
        _jobManager = jobManager;
        _appSettings = appSettings.Value;
        _serverConfigStore = serverConfigStore;
        _terminalRegister = terminalRegister;
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> CreateTerminal(
        [FromRoute] string? id,
        [FromBody] TerminalModel terminal)
    {
        // A printer address equal to the configured Map.From is replaced by Map.To before the
        // terminal is saved.
        if (_appSettings?.Map != null && _appSettings.Map.From.Equals(terminal.PrinterAddress))
            terminal.PrinterAddress = _appSettings.Map.To;

        try
        {
            // Serialised and masked only when Debug is on, to avoid the cost otherwise.
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug("Install/Update terminal: {} TerminalModel: {}", id,
                    JsonConvert
                        .SerializeObject(terminal, new JsonSerializerSettings
                        {
                            ContractResolver = new CamelCasePropertyNamesContractResolver()
                        }).MaskJsonFields());
            var output = await _terminalManager.CreateOrUpdateAsync(id, terminal, HttpContext.RequestAborted);
            // A null id produces an empty location.
            return new CreatedResult(id ?? "", output);
        }
        catch (InstallationException e)
        {
            _logger.LogError(e, "Terminal {} Install Error: {}", id, e.Message);
            // Error body shape: Result 1, the message, and the installer log nested under Log.Log.
            return new ObjectResult(new { Result = 1, Description = e.Message, Log = new { Log = e.Log } })
            {
                StatusCode = 500
            };
        }
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteTerminal([FromRoute] string id)
    {
        try
        {
            // The terminal is deleted first and any live connection closed afterwards. A missing
            // connection is only logged.
            var log = await _terminalManager.DeleteAsync(id, HttpContext.RequestAborted);
            var terminalConnection = await _terminalRegister.GetTerminalAsync(id);
            if (terminalConnection != null)
            {
                await terminalConnection.CloseAsync();
            }
            else
            {
                _logger.LogInformation("Terminal with id {} not found. It has been probably already deleted.", id);
            }
            
            return new ObjectResult(new { Log = log }) { StatusCode = 200 };
        }
        catch (InstallationException e)
        {
            return new ObjectResult(new { Result = 1, Description = e.Message, Log = new { Log = e.Log } })
            { StatusCode = 500 };
        }
    }

    [HttpPost("{id}/reset")]
    public async Task<IActionResult> ResetTerminal(
        [FromRoute] string id)
    {
        await _terminalManager.ResetAsync(id);
        return Ok();
    }

    [HttpPost("{terminalId}/release/{jobId}/start")]
    public async Task<IActionResult> StartJob(
        [FromRoute] string terminalId,
        [FromRoute] int jobId,
        [FromBody] JobStartDto jobStart)
    {
        // Only active terminals with an OK connection status accept a job start. Others get 404
        // before the terminal is contacted.
        var terminals = await _terminalRegister.GetActiveTerminals();
        if (!terminals.ContainsKey(terminalId) || !terminals[terminalId].ConnectionStatus.IsOk())
            return NotFound();
        try
        {
            var pageLogs = await _jobManager.StartJobAsync(terminalId, jobId, jobStart);
            return Ok(new { Logs = pageLogs });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Terminal {}: error printing job {}", terminalId, jobId);
            return BadRequest();
        }
    }

    [HttpPost("{terminalId}/release/{jobId}/finish")]
    public async Task<IActionResult> FinishJob(
        [FromRoute] string terminalId,
        [FromRoute] int jobId,
        [FromBody] FinishJobRequest finishJobRequest)
    {
        // False only when the terminal is not found.
        var jobFinished = await _jobManager.FinishJobAsync(terminalId, jobId, finishJobRequest.Success);
        if (!jobFinished)
            return BadRequest();
        return Ok();
    }


    [HttpPost("{terminalId}/release")]
    public async Task<IActionResult> ReleaseJob(
        [FromBody] JobReleaseInputDto jobRelease,
        [FromRoute] string terminalId)
    {
        // A body that fails to bind arrives as null and is rejected here.
        if (jobRelease == null)
            return BadRequest(new TerminalApiErrorDto
            {
                Result = TerminalErrorResult.InvalidOperation, Description = "Wrong data input."
            });
        try
        {
            await _jobManager.ReleaseJobsAsync(terminalId, jobRelease);
            return Ok();
        }
        catch (TerminalApiException e)
        {
            return BadRequest(e.Error);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Something went wrong while sending release jobs.");
            return BadRequest(
                new TerminalApiErrorDto { Result = TerminalErrorResult.Error, Description = "Internal Error." });
        }
    }

    [HttpGet("{terminalId}/log")]
    public async Task<IActionResult> DownloadLogs(
        [FromRoute] string terminalId)
    {
        // Status and headers are set before the log is streamed straight into the response body.
        // EmptyResult then adds nothing further.
        var terminal = await _terminalManager.FindAsync(terminalId, HttpContext.RequestAborted);
        if (terminal == null) return NotFound();
        // send headers
        var response = HttpContext.Response;
        response.StatusCode = 200;
        // The file name combines the terminal id with its printer address.
        response.Headers["Content-Disposition"] =
            $"attachment; filename=\"terminal-{terminalId}-{terminal.TerminalModel.PrinterAddress}.log\"";
        using var tcpProvider = terminal.GetTcpProvider();
        await tcpProvider.GetLogAsync(response.Body, HttpContext.RequestAborted);
        return new EmptyResult();
    }

    [HttpPost("{terminalId}/user/login")]
    public async Task<IActionResult> ExternalLogin([FromRoute] string terminalId,
        [FromBody] ExternalLoginRequestDto externalLoginRequest)
    {
        var serverConfig = _serverConfigStore.ServerConfig;
        // Allowed only when Mobile.Enabled is true and AllowPrintersLogin is true. A null Enabled
        // also rejects.
        if (serverConfig.Mobile.Enabled == null ||
            !(serverConfig.Mobile.Enabled.Value && serverConfig.Mobile.AllowPrintersLogin == true))
        {
            return BadRequest(new TerminalApiErrorDto
            {
                Result = TerminalErrorResult.InvalidOperation,
                Description = "Operation not allowed."
            });
        }

        _logger.Log(LogLevel.Debug, "Starting External Session in terminal {}", terminalId);
        var terminal = await _terminalManager.FindAsync(terminalId, HttpContext.RequestAborted);
        if (terminal == null)
            return BadRequest(new TerminalApiErrorDto
            {
                Result = TerminalErrorResult.NoTerminal, Description = "Terminal not found (Terminal id=" + terminalId +
                                                                       ")"
            });

        using var client = terminal.GetTcpProvider();
        var result = await client.ExternalLogin(externalLoginRequest, HttpContext.RequestAborted);

        // A non-success result from the terminal is returned as the 400 body.
        if (result.Result != TerminalErrorResult.Success)
            return BadRequest(result);

        return Ok();
    }

    [HttpPost("{terminalId}/user/logout")]
    public async Task<IActionResult> ExternalLogout([FromRoute] string terminalId,
        [FromBody] ExternalLogoutRequestDto externalLogout)
    {
        _logger.Log(LogLevel.Debug, "Finishing External Session in terminal {} with userId {}", terminalId,
            externalLogout.UserId);
        var terminal = await _terminalManager.FindAsync(terminalId, HttpContext.RequestAborted);
        if (terminal == null)
            return BadRequest(new TerminalApiErrorDto
            {
                Result = TerminalErrorResult.NoTerminal, Description = "Terminal not found (Terminal id=" + terminalId +
                                                                       ")"
            });

        using var client = terminal.GetTcpProvider();
        var result = await client.ExternalLogout(externalLogout, HttpContext.RequestAborted);

        if (result.Result != TerminalErrorResult.Success)
            return BadRequest(result);

        return Ok();
    }

    [HttpGet("{terminalId}/jobs")]
    public async Task<IActionResult> GetJobs(
        [FromRoute] string terminalId,
        [FromQuery] string? type,
        [FromQuery] string? userId,
        [FromQuery] int? limit,
        [FromQuery] int? offset,
        [FromQuery] string? status,
        [FromQuery] string? startDate)
    {
        var terminal = await _terminalManager.FindAsync(terminalId, HttpContext.RequestAborted);
        if (terminal == null) return NotFound();

        // Opens its own connection instead of the provider from GetTcpProvider. Disposed when the
        // request ends.
        using var tcpConnection = new TcpConnection(terminal, 60000, HttpContext.RequestAborted);
        await tcpConnection.Connect();
        // startDate has its space turned into 'T', so "<date> <time>" is sent as "<date>T<time>".
        var responseBytes = await tcpConnection.SendMsg(new Msg
        {
            Data = new { type, userId, limit, offset, status, startDate = startDate?.Replace(' ', 'T') },
            HasResponse = true,
            OpCode = OpCode.GetJobs
        });
        var response = tcpConnection.DecryptResponse(responseBytes);
        // Only the "value" element of the decrypted reply is returned, as raw JSON text.
        return Content(response.Data["value"].ToString(), "application/json");
    }
}
