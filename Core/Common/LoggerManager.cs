/*
 * Builds the complete NLog configuration in code from application settings and later changes its
 * levels at run time. Configuration sets up a console target, a terminal log file, a file for
 * Entity Framework Core messages, and an asynchronous database target that writes through a stored
 * procedure. For each pattern from GetLoggerNamePatterns it adds Debug-and-above console and file
 * rules plus an Info-and-above database rule whose name starts with "database", the prefix
 * UpdateLogLevel relies on. PathManager.LoadPaths must run first because the file names use
 * PathToLog.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using Core.Config;
using Microsoft.Extensions.Configuration;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using ILogger = NLog.ILogger;
using LogLevel = NLog.LogLevel;

namespace Core.Common
{
    public class LoggerManager
    {
        public const string DBServerLog = "Core.DBServerLog";
        public const string DBServerLogTarget = "database-wrapper";
        public const string DBRuleNamePrefix = "database";
        public const string GlobalLoggerName = "Main";
        /// <summary>
        /// Minimum level of the database rules; UpdateLogLevel leaves those rules alone unless the
        /// new level is above this one.
        /// </summary>
        public static readonly LogLevel ServerDbLogLevel = LogLevel.Info;

        private static ILogger _global;
        /// <summary>
        /// Created on first use and cached; "Main" is also one of the default rule patterns, so
        /// this logger reaches every target.
        /// </summary>
        public static ILogger Global => _global ??= LogManager.GetLogger(GlobalLoggerName);

        public static LoggerManager Instance { get; set; }

        public void Configuration(IConfiguration configuration)
        {
            var config = new LoggingConfiguration();

            // Terminal details print only when the TerminalIp or TerminalId event property is set,
            // as TermLogger does, and a Tag prints in brackets only when present. For example, an
            // event with both terminal properties and no Tag renders "Terminal ip=<ip> id=<id> | "
            // before the message.
            const string commonLayout = "${date:format=yyyy.MM.dd HH\\:mm\\:ss.fff} " +
                                        "${pad:padding=5:inner=${uppercase:${level}}} - " +      // level
                                        "${when:when='${event-properties:TerminalIp}${event-properties:TerminalId}'=='':" +
                                            "inner=:else=" +
                                                "${when:when='${event-properties:Tag}'=='':inner=:else=[${event-properties:Tag}] }" +
                                                "Terminal ip=${event-properties:TerminalIp} " +
                                                "id=${event-properties:TerminalId} | }" +
                                        "${message} " +          // message
                                        "@${callsite}:${callsite-linenumber} " + // source location
                                        "${exception:format=toString,Data}"; // exception

            var consoleTarget = new ConsoleTarget("console")
            {
                Layout = commonLayout,
            };
            // Rolls over daily and numbers the archived files in sequence.
            var terminalTarget = new FileTarget("terminal-file")
            {
                Layout = commonLayout,
                FileName = PathManager.PathToLog + "/terminal.log",
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveDateFormat = "yyyy-MM-dd hh.mm.ss",
                ArchiveNumbering = ArchiveNumberingMode.Sequence
            };
            // Receives only Entity Framework Core messages, through the final rule added below.
            var databaseTarget = new FileTarget("database-file")
            {
                Layout = commonLayout,
                FileName = PathManager.PathToLog + "/database.log",
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveDateFormat = "yyyy-MM-dd hh.mm.ss",
                ArchiveNumbering = ArchiveNumberingMode.Sequence
            };

            // Must run before the database target is used, because its recordType parameter
            // renders ${intLevelTranslator}.
            LogManager.Setup().SetupExtensions(s =>
                s.AutoLoadAssemblies(true).RegisterLayoutRenderer<IntLevelTranslator>(IntLevelTranslator.LayoutName)
            );

            // Stored as the subsystem name of each database record; a brand "X" gives "X
            // Terminal".
            var terminalName = $"{configuration.GetValue<string>("brand")} Terminal";
            // Each connection setting takes the DB:Log* key when present and otherwise falls back
            // to the main DB key. The file MYQLOG.FDB sits under DB:LogDbPath, or else under the
            // Fennono data folder. The date, source file, line and data parameters prefer the
            // Date, Context, LineNumber and Stack event properties. When those are empty they fall
            // back to the event's own timestamp, call site and exception with up to ten stack
            // frames.
            var databaseTargetWrapper = new AsyncTargetWrapper(DBServerLogTarget, new DatabaseTarget
            {
                DBHost = configuration.GetValue("DB:LogDbServer", configuration.GetValue<string>("DB:DbServer")),
                DBUserName = configuration.GetValue("DB:LogDBUser", configuration.GetValue<string>("DB:DBUser")),
                DBPassword = configuration.GetValue("DB:LogDBPwd", configuration.GetValue<string>("DB:DBPwd")),
                DBDatabase = Path.Combine(configuration.GetValue("DB:LogDbPath", PathManager.PathToFennonoData) , "MYQLOG.FDB"),
                DBProvider = "FirebirdSql.Data.FirebirdClient.FbConnection, FirebirdSql.Data.FirebirdClient",

                KeepConnection = true,
                CommandType = CommandType.StoredProcedure,
                CommandText = "CREATE_LOG_RECORD",
                Parameters =
                {
                    new DatabaseParameterInfo("recordType", new SimpleLayout("${intLevelTranslator}")),
                    new DatabaseParameterInfo("creationDate", new SimpleLayout(@"${whenEmpty:whenEmpty=${date:format=yyyy-MM-dd HH\:mm\:ss}:inner=${event-properties:Date}}")),
                    new DatabaseParameterInfo("subsystemName", new SimpleLayout(terminalName)),
                    new DatabaseParameterInfo("context", new SimpleLayout(@"${when:when='${event-properties:Tag}'=='':inner=:else=[${event-properties:Tag}] }${when:when='${event-properties:TerminalIp}'=='':inner=:else=term=${event-properties:TerminalId} | ip=${event-properties:TerminalIp}}")),
                    new DatabaseParameterInfo("text", new SimpleLayout("${message}")),
                    new DatabaseParameterInfo("srcFile",new SimpleLayout(@"${whenEmpty:whenEmpty=${callsite}:inner=${event-properties:Context}}")),
                    new DatabaseParameterInfo("srcLine", new SimpleLayout("${whenEmpty:whenEmpty=${callsite-linenumber}:inner=${event-properties:LineNumber}}")),
                    new DatabaseParameterInfo("data", new SimpleLayout("${whenEmpty:whenEmpty=${exception:Type,Message}${when:when='${exception}'=='':inner=:else=" + '\n' + @"${stacktrace:separator=" + '\n'+ ":topFrames=10:format=Raw}}:inner=${event-properties:Stack}}")),
                    new DatabaseParameterInfo("datatype", new SimpleLayout("1"))
                }
            });
            config.AddTarget(databaseTargetWrapper);
            
            // The rule is marked final, so Entity Framework Core messages at Debug and above go
            // only to database.log and never reach the console or terminal file.
            config.AddRule(LogLevel.Debug, LogLevel.Off, databaseTarget, "Microsoft.EntityFrameworkCore.*", true);

            // Final rule for ASP.NET Core hosting loggers. Their Info-and-above messages go to the
            // console and terminal file unless ControllerMessageFilter drops them, and no later
            // rule sees them.
            var controllerLog = new LoggingRule("ControllerLogFilterRule")
            {
                LoggerNamePattern = "Microsoft.AspNetCore.Hosting*",
                Final = true
            };
            
            controllerLog.SetLoggingLevels(LogLevel.Info, LogLevel.Off);
            controllerLog.Filters.Add(new ControllerMessageFilter());
            controllerLog.Targets.Add(consoleTarget);
            controllerLog.Targets.Add(terminalTarget);
            config.LoggingRules.Add(controllerLog);

            foreach (var ruleName in GetLoggerNamePatterns())
            {
                // The catch-all pattern is skipped here because the Warn-to-Fatal rules at the end
                // already cover every logger.
                if("*".Equals(ruleName))
                    continue;
                
                config.AddRule(LogLevel.Debug, LogLevel.Off, consoleTarget, ruleName);
                config.AddRule(LogLevel.Debug, LogLevel.Off, terminalTarget, ruleName);
                // The rule name is the prefix plus the pattern, such as "databaseMain" or
                // "databaseCore.*", and this is how UpdateLogLevel recognises database rules.
                var serverLogRule = new LoggingRule(DBRuleNamePrefix + ruleName);
                serverLogRule.EnableLoggingForLevels(ServerDbLogLevel, LogLevel.Off);
                serverLogRule.Targets.Add( databaseTargetWrapper);
                serverLogRule.LoggerNamePattern = ruleName;
                config.LoggingRules.Add(serverLogRule);
            }

            // These rules have no name pattern, so they match every logger, including third-party
            // ones, and pass Warn to Fatal to the console and terminal file.
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, consoleTarget);
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, terminalTarget);

            LogManager.Configuration = config;
        }

        /// <summary>
        /// Sets each rule to the range from logLevel to Fatal, except the catch-all "*" rules and
        /// the database rules when logLevel is Info or lower. For example, Warn raises the database
        /// rules to Warn, while Debug leaves them at Info so debug output never reaches the
        /// database.
        /// </summary>
        public void UpdateLogLevel(LogLevel logLevel)
        {
            foreach (var rule in LogManager.Configuration.LoggingRules)
            {
                if (rule.RuleName != null && rule.RuleName.StartsWith(DBRuleNamePrefix) && logLevel <= ServerDbLogLevel)
                    continue;
                if ("*".Equals(rule.LoggerNamePattern))
                    continue;
                rule.SetLoggingLevels(logLevel, LogLevel.Fatal);
            }

            // Loggers that already exist pick up the new levels through ReconfigExistingLoggers,
            // which runs only on Windows; on other platforms it is skipped and a debug message
            // records this.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                LogManager.ReconfigExistingLoggers();
                return;
            }

            Global.Debug("Skipping logger reconfiguration due to a known deadlock problem.");
        }

        /// <summary>
        /// Virtual hook for subclasses to supply other patterns; a "*" entry has no effect because
        /// Configuration skips it.
        /// </summary>
        protected virtual List<string> GetLoggerNamePatterns()
        {
            return new List<string> {GlobalLoggerName, "Core.*"};
        }
    }
}
