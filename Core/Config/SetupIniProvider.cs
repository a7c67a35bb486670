/*
 * INI provider for setup.ini. After the normal load it replaces the DB:DbPWD value with the result
 * of CryptoExtensions.EncodeDecodeString called with false, and leaves other keys unchanged.
 */
using Core.Crypto;
using Microsoft.Extensions.Configuration.Ini;

namespace Core.Config
{
    public class SetupIniProvider : IniConfigurationProvider
    {
        public SetupIniProvider(IniConfigurationSource source) : base(source)
        {
        }

        public override void Load()
        {
            base.Load();
            if (Data.TryGetValue("DB:DbPWD", out var value))
            {
                Data["DB:DbPWD"] = CryptoExtensions.EncodeDecodeString(value, false);
            }
        }
    }
}
