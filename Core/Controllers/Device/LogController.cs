/*
 * Receives batches of log records from terminals and writes each one to a single NLog logger.
 * Every event is tagged with the terminal's id and IP along with the record's own fields. A record
 * that fails, such as one with an unlisted level, is logged as an error and skipped, and the
 * request still returns 200 OK.
 */
using Core.Common;
using Core.Controllers.DTOs;
using Core.Helpers;
using Microsoft.AspNetCore.Mvc;
using NLog;
using LogLevel = NLog.LogLevel;

namespace Core.Controllers.Device
{
    [Route("api/v2/[controller]")]
    public class LogController : ControllerBase
    {
        private readonly Logger _logger;
        
        /// <summary>
        /// Maps terminal level names to NLog levels. Lookup is exact and case-sensitive, so "info"
        /// or any unlisted name throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, LogLevel> _logLevelMapping = new Dictionary<string, LogLevel>
        {
            { "ALL", LogLevel.Trace },
            { "VERBOSE", LogLevel.Trace },
            { "DEBUG", LogLevel.Debug },
            { "FINER", LogLevel.Debug },
            { "INFO", LogLevel.Info },
            { "WARNING", LogLevel.Warn },
            { "ERROR", LogLevel.Error },
            { "SEVERE", LogLevel.Fatal },
            { "SYSTEM", LogLevel.Info },
            { "OFF", LogLevel.Off },
        };

        public LogController()
        {
            _logger = LogManager.GetLogger(LoggerManager.DBServerLog);
        }

        [HttpPost("{terminalId}/message")]
        public IActionResult SubmitLogMessage([FromRoute] string terminalId, [FromBody] ServerLogEntry [] messages)
        {
            foreach (var message in messages)
            {
                try
                {
                    // Example: level SEVERE with message "x" becomes a Fatal event. Date keeps the
                    // sender's clock time and drops its offset.
                    var logEvent = new LogEventInfo(_logLevelMapping[message.Level], LoggerManager.DBServerLog, message.Message)
                    {
                        Properties =
                        {
                            ["TerminalId"] = terminalId,
                            ["TerminalIp"] = HttpContext.GetTerminalIp(),
                            ["Date"] = message.Date.DateTime,
                            ["Message"] = message.Message,
                            ["Context"] = message.Context,
                            ["LineNumber"] = message.LineNumber,
                            ["Stack"] = message.Stack,
                            ["Tag"] = "EMBEDDED"
                        }
                    };

                    _logger.Log(logEvent);
                }
                catch (Exception ex)
                {
                    // Catching each message on its own lets the rest of the batch still be logged.
                    _logger.Error(ex, "Exception when trying from terminal {} to log message {}", terminalId, message);
                }
            }

            return Ok();
        }
    }
}
