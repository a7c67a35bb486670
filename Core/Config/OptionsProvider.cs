/*
 * Publishes four command-line option values as configuration keys under an OPT: section. The
 * source keeps the options object and passes it to each provider it builds, and Load reads it
 * again each time.
 */
using Core.Application;
using Microsoft.Extensions.Configuration;

namespace Core.Config;

public class OptionsProvider : ConfigurationProvider
{
    private readonly Options _args;

    public OptionsProvider(Options args)
    {
        _args = args;
    }

    public override void Load()
    {
        Data = new Dictionary<string, string>();

        Data[MODE] = _args.Mode;
        Data[PORT] = _args.Port.ToString();
        // Port and the debug flag are stored as ToString text, so debug reads back as "True" or
        // "False".
        Data[DEBUG] = _args.IsDebug().ToString();
        Data[PACKAGE_ID] = _args.PackageId;
    }
        
    public static readonly string MODE = "OPT:MODE";
    public static readonly string PORT = "OPT:PORT";
    public static readonly string DEBUG = "OPT:DEBUG";
    public static readonly string PACKAGE_ID = "OPT:PACKAGE_ID";
}

public class OptionsSource : IConfigurationSource
{
    private readonly Options _args;

    public OptionsSource(Options args)
    {
        _args = args;
    }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new OptionsProvider(_args);
    }
}
