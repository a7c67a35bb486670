/*
 * Reads environment variables starting with FENNONO_, with the base provider removing that prefix.
 * Each one is republished under an ENV: section, kept apart from keys from other sources.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.EnvironmentVariables;

namespace Core.Config
{
    public class FennoNoEnvProvider : EnvironmentVariablesConfigurationProvider
    {
        public FennoNoEnvProvider() : base("FENNONO_") { }
        
        public override void Load()
        {
            base.Load();
            
            var original = Data;
            Data = new Dictionary<string, string>();

            foreach (var (key, value) in original)
            {
                // Example: FENNONO_PORT=5000 ends up as ENV:PORT = 5000.
                Data["ENV:" + key] = value;
            }
        }
    }

    public class FennoNoEnvSource : IConfigurationSource
    {
        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new FennoNoEnvProvider();
        }
    }
}
