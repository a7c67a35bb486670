/*
 * Wraps an NLog logger so each event carries TerminalId and TerminalIp properties. The
 * LoggerManager layouts read these to print terminal details and fill the database context. The
 * level-specific helpers all delegate to LogTerm, with or without an exception.
 */
using System;
using NLog;
using ILogger = NLog.ILogger;
using LogLevel = NLog.LogLevel;

namespace Core.Common
{
    public class TermLogger
    {
        private readonly ILogger _logger;

        public TermLogger(ILogger logger)
        {
            _logger = logger;
        }

        public void LogTermInfo(string ipAddress, string terminalId, string message, params object[] args)
        {
            LogTerm(LogLevel.Info, ipAddress, terminalId, message, null, args);
        }

        public void LogTermDebug(string ipAddress, string terminalId, string message, params object[] args)
        {
            LogTerm(LogLevel.Debug, ipAddress, terminalId, message, null, args);
        }

        public void LogTermWarning(string ipAddress, string terminalId, string message, params object[] args)
        {
            LogTerm(LogLevel.Warn, ipAddress, terminalId, message, null, args);
        }

        public void LogTermWarning(Exception e, string ipAddress, string terminalId, string message, params object[] args)
        {
            LogTerm(LogLevel.Warn, ipAddress, terminalId, message, e, args);
        }

        public void LogTermError(Exception e, string ipAddress, string terminalId, string message, params object[] args)
        {
            LogTerm(LogLevel.Error, ipAddress, terminalId, message, e, args);
        }

        public void LogTerm(LogLevel level, string ipAddress, string terminalId, string message, Exception exception, params object[] args)
        {
            // NLog formats the message with args later, using no specific format provider; the
            // terminal values travel only as event properties.
            var info = new LogEventInfo(level, _logger.Name, null, message, args, exception)
            {
                Properties =
                {
                    ["TerminalId"] = terminalId,
                    ["TerminalIp"] = ipAddress
                }
            };
            // Naming TermLogger as the wrapper type makes NLog skip this class when it resolves
            // the call site, so the reported source is the caller of these helpers.
            _logger.Log(typeof(TermLogger), info);
        }
    }
}
