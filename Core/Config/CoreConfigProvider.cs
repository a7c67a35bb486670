/*
 * Turns four values set on a source object into fixed configuration keys. The provider copies them
 * in its constructor when the builder builds the source, so the properties must be set before
 * that.
 */
using Microsoft.Extensions.Configuration;

namespace Core.Config;

public class CoreConfigProvider : ConfigurationProvider
{
    public CoreConfigProvider(CoreConfigSource source)
    {
        // Example: DataPath "D" and Brand "B" give Path:Data "D/Terminals/B" and Path:Logs
        // "D/Logs/Terminals/B", using the platform separator.
        Data = new Dictionary<string, string>
        {
            { "Path:Data", Path.Combine(source.DataPath, "Terminals", source.Brand) },
            { "Path:Logs", Path.Combine(source.DataPath, "Logs", "Terminals", source.Brand) },
            { "Path:Main", source.Root },
            { "server.urls", source.ServerUrls }
        };
    }
}

public class CoreConfigSource : IConfigurationSource
{ 
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {       
        return new CoreConfigProvider(this);
    }

    public string DataPath { get; set; }
    public string ServerUrls { get; set; }
    public string Root { get; set; }
    public string Brand { get; set; }
}
