/*
 * Builder extensions that register this program's configuration sources and return the builder so
 * calls chain. Registration order matters: when two sources supply the same key, the one added
 * later wins.
 */
using Core.Application;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Ini;

namespace Core.Config
{
    public static class ConfigExtensions
    {
        public static IConfigurationBuilder AddSetupIni(
            this IConfigurationBuilder builder, string path)
        {
            return builder.Add<SetupIniConfigSource>(source =>
            {
                // A missing setup INI file is tolerated instead of failing the configuration
                // build.
                source.Optional = true;
                source.Path = path;
                source.ResolveFileProvider();
            });
        }

        public static IConfigurationBuilder AddOptions(this IConfigurationBuilder builder, Options args)
        {
            return builder.Add(new OptionsSource(args));
        }
        
        public static IConfigurationBuilder AddFennoNoEnv(this IConfigurationBuilder builder)
        {
            return builder.Add(new FennoNoEnvSource());
        }
        
        public static IConfigurationBuilder AddCoreConfig(this IConfigurationBuilder builder, Action<CoreConfigSource> source)
        {
            return builder.Add(source);
        }
    }
}
