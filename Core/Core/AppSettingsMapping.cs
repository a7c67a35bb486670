/*
 * Plain settings section types held by AppSettingsConfig: a from/to map pair, an optional log
 * level, and SSH details for a server host and network interface.
 */
using Microsoft.Extensions.Logging;

namespace Core.Core;

public class Map
{
    public string From { get; set; }
    public string To { get; set; }
}

public class Logging
{
    public LogLevelApp LogLevel { get; set; }
}

public class LogLevelApp
{
    /// <summary>
    /// Nullable, so an absent setting stays null instead of becoming LogLevel.Trace, the enum's
    /// zero value.
    /// </summary>
    public LogLevel? Default { get; set; }
}

public class Service
{
    public string ServerHost { get; set; }

    public string SshUsername { get; set; }

    public string SshPassword { get; set; }

    public string NicName { get; set; }
}
