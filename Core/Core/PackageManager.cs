/*
 * Keeps the single Package row cached in memory and brings the service connection up at startup.
 * InitAsync runs a fixed sequence: it loads the package, reads services.ini, rewrites the package
 * URL port from proxy.port if it differs, and hands the package to FennoNoService. It then fetches
 * the server config and certificates, retrying HTTP failures without limit, and applies the
 * configured log level. GetPackageAsync fills _package lazily, SetPackageAsync replaces it, and
 * UpdatePort edits that same instance before saving it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Common;
using Core.Database;
using Core.Database.Model;
using Core.Network.Model;
using Core.WebSocket;
using Flurl.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog;
using Polly;
using LogLevel = NLog.LogLevel;

namespace Core.Core
{
    public class PackageManager
    {
        public ServerConfigStore ServerConfigStore { get; }
        private readonly FennoNoService _fennoNoService;
        private readonly ILogger<PackageManager> _logger;
        private readonly ServicesIniFileHandler _servicesIniHandler;
        private readonly BaseDbContextFactory _dbContextFactory;
        /// <summary>
        /// Null until first loaded or set; UpdatePort edits this instance in place, so the cache
        /// and FennoNoService see the new URL without a reload.
        /// </summary>
        private Package? _package;

        public PackageManager(
            BaseDbContextFactory dbContextFactory,
            FennoNoService fennoNoService,
            ILogger<PackageManager> logger,
            ServerConfigStore serverConfigStore,
            ServicesIniFileHandler servicesIniHandler
        )
        {
            _dbContextFactory = dbContextFactory;
            _fennoNoService = fennoNoService;
            _logger = logger;
            _servicesIniHandler = servicesIniHandler;
            ServerConfigStore = serverConfigStore;
        }

        public async Task InitAsync(CancellationToken token = default)
        {
            // Loaded first because the port update below reads and rewrites the cached package.
            _package = await GetPackageAsync(token);

            _servicesIniHandler.LoadFile();
            // Must follow LoadFile; otherwise proxy.port is not visible and the default port is
            // used.
            await UpdateServerPortFromConfigurationAsync(token);

            try
            {
                _fennoNoService.Package = _package;
                
                // Only FlurlHttpException is retried, with no attempt limit; the wait is i*2
                // seconds capped at 60, so retry 1 waits 2s, retry 5 waits 10s and retry 30 onward
                // waits 60s. Only cancelling the token ends the loop, and other exception types go
                // straight to the catch below.
                await Policy
                    .Handle<FlurlHttpException>()
                    .WaitAndRetryForeverAsync(i => TimeSpan.FromSeconds(Math.Min(i * 2, 60)))
                    .ExecuteAsync(async (ct) => await GetServerConfigAsync(ct), token);

                UpdateLogLevel();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error loading server config");
                throw;
            }
        }

        public async Task<bool> ExistAsync(CancellationToken token = default)
        {
            if (_package is not null)
            {
                return true;
            }

            using var dbContext = await _dbContextFactory.AcquireDbContextAsync(token);
            return await dbContext.Context.Packages.AnyAsync(token);
        }

        public async Task<bool> IsInitializedAsync(CancellationToken token = default)
        {
            // ServerConfig stays null until all three parts of a fetch succeed, and it is reset to
            // null after a failed attempt.
            return await ExistAsync(token) && ServerConfigStore.ServerConfig != null;
        }

        public async Task<Package> GetPackageAsync(CancellationToken token = default)
        {
            if (_package == null)
            {
                using var dbContext = await _dbContextFactory.AcquireDbContextAsync(token);
                // Single throws when the table is empty or holds more than one row; the result is
                // cached for all later calls.
                _package = dbContext.Context.Packages.Single();
            }
            return _package;
        }

        public async Task SetPackageAsync(Package package, CancellationToken token = default)
        {
            using var dbContext = await _dbContextFactory.AcquireDbContextAsync(token);
            if (_package != null)
            {
                dbContext.Context.Packages.Remove(_package); // remove other packages
            }

            await dbContext.Context.Packages.AddAsync(package, token);
            await dbContext.Context.SaveChangesAsync(token);
            // The cache is replaced only after the save succeeds, so a failed save keeps the
            // previous package cached.
            _package = package;
        }

        public async Task UpdatePackageAsync(Package package, CancellationToken token)
        {
            using var dbContext = await _dbContextFactory.AcquireDbContextAsync(token);
            // Update marks every property modified, and the cache is not touched, so callers pass
            // the cached instance, as UpdatePort does.
            dbContext.Context.Packages.Update(package);
            await dbContext.Context.SaveChangesAsync(token);
        }

        private async Task GetServerConfigAsync(CancellationToken ct = default)
        {
            try
            {
                // The three requests run in sequence, and the store is set only after all of them
                // succeed, so readers never see a config without its certificates.
                var serverConfig = await _fennoNoService.GetServerConfigAsync(ct);
                serverConfig.ServerCertificate = await _fennoNoService.GetServerCertificateAsync(ct);
                serverConfig.ServerCertificateAuthority = await _fennoNoService.GetServerCertificateAuthorityAsync(ct);
                ServerConfigStore.ServerConfig = serverConfig;
            }
            catch(FlurlHttpException e)
            {
                _logger.LogError(e, "Failed to get server configuration and certificates!");
                // Cleared so IsInitializedAsync reports false while retries continue; the rethrow
                // lets the retry policy in InitAsync see the failure.
                ServerConfigStore.ServerConfig = null;
                throw;
            }
        }

        private void UpdateLogLevel()
        {
            // With no store, no config or no log-level section, the value is null, which
            // ParseLogLevel maps to Info.
            var logLevel = ParseLogLevel(ServerConfigStore?.ServerConfig?.LogLevel?.MinimumLevel);
            LoggerManager.Instance.UpdateLogLevel(logLevel);
        }

        /// <summary>
        /// Maps the server levels onto NLog: Warning becomes Warn and Critical becomes Fatal, while
        /// null or any other value falls back to Info.
        /// </summary>
        private static LogLevel ParseLogLevel(FennoNoLogLevel? logLevel) => logLevel switch
        {
            FennoNoLogLevel.Trace => LogLevel.Trace,
            FennoNoLogLevel.Debug => LogLevel.Debug,
            FennoNoLogLevel.Info => LogLevel.Info,
            FennoNoLogLevel.Warning => LogLevel.Warn,
            FennoNoLogLevel.Error => LogLevel.Error,
            FennoNoLogLevel.Critical => LogLevel.Fatal,
            _ => LogLevel.Info
        };

        private async Task<bool> UpdateServerPortFromConfigurationAsync(CancellationToken token = default)
        {
            _logger.LogDebug("Updating server port");
            // A missing key or a non-numeric value yields WebSocketClient.DefaultPort.
            var proxyPort = _servicesIniHandler.GetInt(ServicesIniFileHandler.ProxyPort, WebSocketClient.DefaultPort);
            return await UpdatePort(proxyPort, token);
        }

        private async Task<bool> UpdatePort(int proxyPort, CancellationToken token = default)
        {
            var package = await GetPackageAsync(token);

            var uri = new Uri(package.FennoNoUrl);
            if (uri.Port == proxyPort)
            {
                return false;
            }

            _logger.LogDebug("Port has changed from {} into {}", uri.Port, proxyPort);

            package.FennoNoUrl = new UriBuilder(uri.Scheme, uri.Host, proxyPort).ToString();

            _fennoNoService.Package = package;
            await UpdatePackageAsync(package, token);
            return true;
        }
    }
}
