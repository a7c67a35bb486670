/*
 * Starts the host process from the command line. Run creates the logger manager and parses the
 * options, and Load then sets the working directory, builds the configuration, configures logging
 * and creates the service. In debug mode the service runs in the console until Ctrl+C stops it.
 * Otherwise it is handed to the Windows service host, and any other platform raises an error. Load
 * calls Configuration on LoggerManager.Instance, so CreateLoggerManager is expected to set that
 * instance before parsing finishes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Core.Common;
using Core.Config;
using Core.Service;
using Microsoft.Extensions.Configuration;
using CommandLine;

namespace Core.Application
{
    public abstract class Application
    {
        /// <summary>
        /// Subclass hook that builds the service from the finished configuration and the parsed
        /// options; Load disposes the result when it returns.
        /// </summary>
        protected abstract FennoNoServiceBase CreateService(IConfiguration configuration, Options options);

        protected abstract void CreateLoggerManager();

        public void Run(string[] args)
        {
            // Runs before argument parsing, so the logger manager exists before Load configures
            // it.
            CreateLoggerManager();

            Parser.Default.ParseArguments<Options>(args)
                .WithNotParsed(errors =>
                {
                    // Any parse failure ends the process with exit code 1, and Load never runs.
                    Environment.Exit(1);
                })
                .WithParsed(Load);
        }

        private void Load(Options options)
        {
            // Outside debug mode the working directory moves to the executable's folder. This
            // makes the relative JSON file names in LoadConfiguration resolve next to the binary
            // instead of wherever the service host started the process.
            if (!options.IsDebug())
            {
                var directoryPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
                if (directoryPath != null)
                    Directory.SetCurrentDirectory(directoryPath);
            }

            IConfigurationRoot configuration = LoadConfiguration(options);
            LoggerManager.Instance.Configuration(configuration);

            // Runs after logging is configured, so these lines reach the configured console and
            // file targets.
            LogSystemInfo();

            // The using declaration disposes the service after either mode has finished running
            // it.
            using var package = CreateService(configuration, options);

            if (options.IsDebug())
            {
                package.StartAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                
                // Setting Cancel keeps the process alive on Ctrl+C, so OnStop can shut the service
                // down and let AwaitStop below return normally.
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    package.OnStop();
                };
                
                package.AwaitStop().GetAwaiter().GetResult();
            }
            else
            {
                // Production mode depends on the Windows service host, so any other platform gets
                // an InvalidOperationException.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    throw new InvalidOperationException("Canon start in production mode on a non-windows platform.");
                
                ServiceBase.Run(new WindowsServiceWrapper(package));
            }
        }

        private static IConfigurationRoot LoadConfiguration(Options args)
        {
            // Later sources override earlier ones. The order is optional appsettings.json,
            // required terminal.json, environment values, command-line options, and
            // appsettings.Development.json, which is required only in debug mode.
            IConfigurationRoot configuration = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json", true)
                .AddJsonFile("terminal.json", false)
                .AddFennoNoEnv()
                .AddOptions(args)
                .AddJsonFile(Path.Combine(Directory.GetCurrentDirectory(), "appsettings.Development.json"), !args.IsDebug())
                .Build();

            // Paths are resolved from this first build because the setup.ini location below
            // depends on the data folder it finds.
            PathManager.LoadPaths(configuration, args.IsDebug());
            
            // In production the first configuration is wrapped and setup.ini from the data folder
            // is layered on top, so its values override every earlier source.
            if (!args.IsDebug())
                configuration = new ConfigurationBuilder()
                    .AddConfiguration(configuration)
                    .AddSetupIni(Path.Combine(PathManager.PathToFennonoData, "setup.ini"))
                    .Build();

            return configuration;
        }

        private static void LogSystemInfo()
        {
            LoggerManager.Global.Info("******************** Starting Package ********************");
            var assembly = System.Reflection.Assembly.GetEntryAssembly()!;
            LoggerManager.Global.Info("Assembly: " + assembly.FullName);
            LoggerManager.Global.Info($"Environment: Version:{Environment.Version} MachineName:{Environment.MachineName} UserName:{Environment.UserName}");
            LoggerManager.Global.Info("OS: " + RuntimeInformation.OSDescription + " F:" + RuntimeInformation.FrameworkDescription);
            LoggerManager.Global.Info("Current Directory: " + Directory.GetCurrentDirectory());
        }
    }
}
