/*
 * Root of the bound application settings, grouping the map, logging and service sections.
 */
using Microsoft.Extensions.Logging;

namespace Core.Core;

public class AppSettingsConfig
{
    public Map Map { get; set; }

    public Logging Logging { get; set; }

    public Service Service { get; set; }
}
