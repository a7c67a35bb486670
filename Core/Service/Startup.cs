/*
 * Sets up dependency injection and the HTTP pipeline for the service host. Most collaborators are
 * singletons. The package installer and the database context are scoped, the context built per
 * scope from the BaseDbContextFactory singleton. In debug configuration the named "Default"
 * HttpClient accepts any server certificate. The pipeline enables WebSockets with 10-second
 * keep-alives, then the terminal connection middleware, then controller routing.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Core.Service;

using global::Core.Core;
using global::Core.Helpers;
using global::Core.Common;
using global::Core.Config;
using WebSocket;
using Database;
using System;
using Flurl.Http.Configuration;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.EntityFrameworkCore;

public class Startup : StartupBase
{
    protected readonly IConfiguration Configuration;

    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public override void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IFlurlClientFactory, PackageFlurlClientFactory>();
        services.AddSingleton<IWebSocketClient, WebSocketClient>();
        services.AddSingleton<FennoNoService>();
        services.AddSingleton<ServerConfigStore>();
        services.AddSingleton<ServicesIniFileHandler>();
        services.AddSingleton<TerminalRegister>();
        services.AddSingleton<PackageManager>();
        // The registerer is built by hand because it needs the root path from PathManager
        // alongside its logger.
        services.AddSingleton<IServiceRegisterer>(provider => new CliServiceRegisterer(PathManager.PathToRoot, provider.GetRequiredService<ILogger<CliServiceRegisterer>>()));
        services.AddSingleton<ServiceRegistry>();
        // Resolves the registered IDbContextFactory<BaseDbContext>. The as cast yields null if
        // that factory is not a BaseDbContextFactory.
        services.AddSingleton(sp => sp.GetRequiredService<IDbContextFactory<BaseDbContext>>() as BaseDbContextFactory);
        services.AddScoped<IPackageInstaller, PackageInstaller>();
        // Each request scope gets its own context from the factory.
        services.AddScoped(sp => sp.GetRequiredService<BaseDbContextFactory>().CreateDbContext());
        
        services.AddControllers()
            .AddNewtonsoftJson();

        var httpClientBuilder = services.AddHttpClient("Default");
        // Only in debug mode the validation callback returns true for every certificate.
        if (Configuration.GetValue<bool>(OptionsProvider.DEBUG, false))
        {
            httpClientBuilder.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true
            });
        }
        services.AddHostedService<HelloService>();
        // Both option types bind from the root of the configuration.
        services.Configure<TerminalConfig>(Configuration);
        services.Configure<AppSettingsConfig>(Configuration);
    }

    public override void Configure(IApplicationBuilder app)
    {
        // Order matters here: UseWebSockets must run before any middleware that accepts WebSocket
        // requests, and routing must come before the endpoints.
        app.UseWebSockets(new WebSocketOptions {KeepAliveInterval = TimeSpan.FromSeconds(10)});
        app.UseTerminalConnection();
        app.UseRouting();
        app.UseEndpoints(endpoints => {endpoints.MapControllers();});
    }
}
