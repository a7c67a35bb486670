/*
 * INI source that applies the builder's default file provider and load settings, then builds a
 * SetupIniProvider over itself.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Ini;

namespace Core.Config
{
    public class SetupIniConfigSource : IniConfigurationSource
    {
        public override IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            EnsureDefaults(builder);
        
            return new SetupIniProvider(this);
        }
    }
}
