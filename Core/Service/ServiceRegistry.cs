/*
 * Registers or unregisters this terminal service with an external registry through
 * IServiceRegisterer, using the installed package definition and the terminal config. Nothing
 * happens until PackageManager reports that a package exists, so calls made earlier are skipped
 * rather than queued. Registration builds an HTTP URL from the package's URL prefix and a name
 * derived from brand and version. Unregistration needs only the package's registry reference.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Core.Config;
using Core.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Core.Service;

public class ServiceRegistry
{
    private readonly PackageManager _packageManager;
    private readonly IServiceRegisterer _serviceRegisterer;
    private readonly IOptions<TerminalConfig> _terminalConfig;
    private readonly IConfiguration _configuration;

    public ServiceRegistry(PackageManager packageManager, IServiceRegisterer serviceRegisterer,
        IOptions<TerminalConfig> terminalConfig, IConfiguration configuration)
    {
        _packageManager = packageManager;
        _serviceRegisterer = serviceRegisterer;
        _terminalConfig = terminalConfig;
        _configuration = configuration;
    }

    /// <summary>
    /// available true registers a full entry; false unregisters by the package's
    /// ServiceRegistryReference.
    /// </summary>
    public async Task ReportServiceStateAsync(bool available, CancellationToken cancellationToken = default)
    {
        if (!await _packageManager.ExistAsync(cancellationToken))
        {
            Common.LoggerManager.Global.Info(
                "Package definition not yet available, deferring service registration");
            return;
        }

        var package = await _packageManager.GetPackageAsync(cancellationToken);
        var terminalCfg = _terminalConfig.Value;
        // Example: Brand "My Brand/X" with Version "2.1.0" gives name "my_brand-x" and version
        // "2_1_0". The Url is then ServiceUrlPrefix + "my_brand-x_2_1_0/". The Name field keeps
        // the brand unchanged, plus " Terminals".
        var serviceNamePrefix = terminalCfg.Brand.ToLower();
        var version = terminalCfg.Version.Replace('.', '_');
        var name = serviceNamePrefix.Replace(' ', '_').Replace('/', '-');
        if (available)
        {
            var registration = new ServiceRegistration
            {
                Name = terminalCfg.Brand + " Terminals",
                Reference = package.ServiceRegistryReference,
                Description = null,
                Scheme = Uri.UriSchemeHttp,
                Hostname = GetServiceIpAddress(),
                Port = _configuration.GetValue<int>(OptionsProvider.PORT),
                Private = true,
                Url = $"{package.ServiceUrlPrefix}{name}_{version}/",
                Type = ProtocolType.Tcp,
                Tags = $"terminal, {Uri.UriSchemeHttp}",
                Secured = false
            };
            await _serviceRegisterer.RegisterAsync(registration, cancellationToken);
        }
        else
        {
            await _serviceRegisterer.UnregisterAsync(package.ServiceRegistryReference, cancellationToken);
        }
    }

    /// <summary>
    /// In debug mode this returns the first IPv4 address of an up, non-loopback adapter, restricted
    /// to Service.NicName when one is set. If there is none, it throws ServiceException. Outside
    /// debug mode it returns "localhost".
    /// </summary>
    private string GetServiceIpAddress()
    {
        if (_configuration.GetValue<bool>(OptionsProvider.DEBUG, false))
        {
            var cfg = new AppSettingsConfig();
            // Binds the whole configuration only to read Service.NicName; a null name accepts any
            // adapter.
            _configuration.Bind(cfg);
            var nicName = cfg.Service.NicName;
            var ipAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter =>
                    adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && (nicName == null || adapter.Name.Equals(nicName)))
                .Select(adapter => new {adapter, properties = adapter.GetIPProperties()})
                .SelectMany(b => b.properties.UnicastAddresses, (b, address) => new {entry = b, address})
                .Where(b => b.entry.adapter.OperationalStatus == OperationalStatus.Up &&
                            b.address.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(b => b.address.Address)
                .FirstOrDefault();

            return ipAddress != null
                ? ipAddress.ToString()
                : throw new ServiceException("Unable to obtain IP address");
        }

        return "localhost";
    }
}
