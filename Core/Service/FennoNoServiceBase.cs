/*
 * Hosts the service's web server and drives its life cycle for service-control callbacks. Starting
 * builds a Kestrel host and runs the subclass's database setup in a scope. It then starts the host
 * and, if a package exists, initializes the package, reports the service as running and starts the
 * web socket client. Stopping reports the service as stopped, cancels the shared token and stops
 * the host. Both a failed start and a stop complete the task returned by AwaitStop, so a caller
 * can wait on it for the service to end.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Core.Application;
using Core.Common;
using Core.Core;
using Core.WebSocket;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Web;

namespace Core.Service
{
    public abstract class FennoNoServiceBase : IDisposable
    {
        private readonly IConfiguration _configuration;
        private readonly Options _options;
        /// <summary>
        /// Cancelled on a failed start and on stop, and passed to the host and to package startup,
        /// so their work ends with the service.
        /// </summary>
        protected readonly CancellationTokenSource Cts;
        private readonly TaskCompletionSource _stopTask;
        private IWebHost _webHost;
        
        protected abstract Task SetupDatabaseAsync(IServiceProvider serviceProvider);
        protected abstract Type GetStartup();
        
        protected FennoNoServiceBase(IConfiguration configuration, Options options)
        {
            _configuration = configuration;
            _options = options;
            Cts = new CancellationTokenSource();
            _stopTask = new TaskCompletionSource();
        }

        public Task AwaitStop()
        {
            return _stopTask.Task;
        }

        public async void OnStart(string[] args)
        {
            LoggerManager.Global.Info("Service is starting");

            await StartAsync();
        }
        
        public void OnContinue()
        {
            // Blocks until the state report finishes, and needs StartAsync to have built the host
            // first.
            _webHost.Services.GetRequiredService<ServiceRegistry>().ReportServiceStateAsync(true, Cts.Token).GetAwaiter().GetResult();
        }

        public void OnPause()
        {
            _webHost.Services.GetRequiredService<ServiceRegistry>().ReportServiceStateAsync(false, Cts.Token).GetAwaiter().GetResult();
        }

        public void OnStop()
        {
            LoggerManager.Global.Info("Service is stopping");
            StopAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Releases the host only when disposing is true.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!disposing) return;
            _webHost?.Dispose();
        }

        public async Task<bool> StartAsync()
        {
            try
            {
                _webHost = BuildWebHost();
                
                var serviceScopeFactory = _webHost.Services.GetRequiredService<IServiceScopeFactory>();
                using var scope = serviceScopeFactory.CreateScope();
                
                // Database setup runs before the host starts listening, so requests never arrive
                // ahead of it.
                await InitializeDatabase(scope);
                
                await _webHost.StartAsync(Cts.Token);
                // Package initialization runs after the host has started. When no package exists,
                // it returns without reporting state or starting the web socket.
                await TryInitializePackageAsync(scope);
                
                return true;
            }
            catch (Exception e)
            {
                LoggerManager.Global.Error(e, "Service was not initialized, stopping the service");
                // The token is cancelled before the host is stopped and before waiters on
                // AwaitStop are released.
                Cts.Cancel();
                if (_webHost != null)
                    await _webHost.StopAsync();
                _stopTask.SetResult();
                
                return false;
            }
        }

        private async Task StopAsync()
        {
            // The stopped state is reported before cancelling, because the report itself runs with
            // this token.
            await _webHost.Services.GetRequiredService<ServiceRegistry>().ReportServiceStateAsync(false, Cts.Token);
            
            Cts.Cancel();
            
            await _webHost.StopAsync();
            
            _stopTask.SetResult();
        }

        private IWebHost BuildWebHost() => new WebHostBuilder()
            .UseContentRoot(Directory.GetCurrentDirectory())
            .UseStartup(GetStartup())
            .UseConfiguration(_configuration)
            .UseKestrel(options =>
            {
                // Null removes the limits on plain and upgraded connections. The server listens on
                // the configured port on every address, over HTTP/1.1 only.
                options.Limits.MaxConcurrentConnections = null;
                options.Limits.MaxConcurrentUpgradedConnections = null;
                
                options.ListenAnyIP(_options.Port, listenOptions => { listenOptions.Protocols = HttpProtocols.Http1; });
            })
            .ConfigureLogging(builder => { builder.SetMinimumLevel(LogLevel.Debug); })
            .UseNLog()
            .Build();

        private async Task InitializeDatabase(IServiceScope scope)
        {
            await SetupDatabaseAsync(scope.ServiceProvider);
        }

        private async Task TryInitializePackageAsync(IServiceScope scope)
        {
            var scopedServiceProvider = scope.ServiceProvider;
            var packageManager = scopedServiceProvider.GetRequiredService<PackageManager>();
            var packageExists = await packageManager.ExistAsync();
            
            if (!packageExists)
            {
                return;
            }
            
            var reporter = scopedServiceProvider.GetRequiredService<ServiceRegistry>();
            var webSocketClient = scopedServiceProvider.GetRequiredService<IWebSocketClient>();
            
            await packageManager.InitAsync(Cts.Token);
            await reporter.ReportServiceStateAsync(true, Cts.Token);

            await webSocketClient.StartBackgroundTaskAsync(Cts.Token);
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
