/*
 * Static holder of folder paths that LoadPaths fills once and logging and configuration code read
 * afterwards. In debug mode the data and Firebird folders come from DevelopmentOptions settings
 * and the root stays null. Otherwise ENV:DATA_PATH and ENV:ROOT are required, and a missing one
 * throws DirectoryNotFoundException. The package's data and log folders are created if absent.
 */
using System.IO;
using Core.Config;
using Microsoft.Extensions.Configuration;

namespace Core.Common
{
    public static class PathManager
    {
        public static string PathToData { get; private set; }

        public static string PathToLog { get; private set; }

        public static string PathToFennonoData { get; private set; }

        public static string PathToDatabaseServer { get; private set; }

        public static string PathToRoot { get; private set; }

        public static void LoadPaths(IConfiguration config, bool isDevelopment = false)
        {
            PathToFennonoData = isDevelopment
                ? config["DevelopmentOptions:DataPath"]
                : config["ENV:DATA_PATH"] ?? throw new DirectoryNotFoundException("FENNONO_DATA_PATH was not found");

            PathToRoot = isDevelopment ? null : config["ENV:ROOT"] ?? throw new DirectoryNotFoundException("FENNONO_ROOT was not found");
            
            PathToDatabaseServer =  isDevelopment 
                ? config["DevelopmentOptions:FirebirdPath"] 
                : Path.Combine(PathToRoot, "Firebird");

            var packageId = config[OptionsProvider.PACKAGE_ID];
            var brand = config["brand"];
            var version = config["version"];
            // Brand "A", version "2" and package id "default" give "A_2_default", so data goes to
            // Terminals/A_2_default and logs to Logs/Terminals/A_2_default under the data path.
            var packageName = $"{brand}_{version}_{packageId}";

            PathToData = Path.Combine(PathToFennonoData, "Terminals", packageName);
            PathToLog = Path.Combine(PathToFennonoData, "Logs", "Terminals", packageName);

            if (!Directory.Exists(PathToLog))
                Directory.CreateDirectory(PathToLog);

            if (!Directory.Exists(PathToData))
                Directory.CreateDirectory(PathToData);
        }
    }
}
