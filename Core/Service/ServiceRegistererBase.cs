/*
 * Turns service registration and removal into services:put and services:delete commands, and
 * leaves running them to the subclass's RunCommandAsync.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Core.Service;

public abstract class ServiceRegistererBase : IServiceRegisterer
{
    protected readonly ILogger<ServiceRegistererBase> _logger;

    protected ServiceRegistererBase(ILogger<ServiceRegistererBase> logger)
    {
        _logger = logger;
    }

    public async Task RegisterAsync(ServiceRegistration service, CancellationToken ct = default)
    {
        _logger.LogInformation("Service {} will be registered", service.Reference);

        await RunCommandAsync("services:put "+GetServiceJson(service), ct);
    }

    public async Task UnregisterAsync(string reference, CancellationToken ct = default)
    {
        _logger.LogInformation("Service {} will be unregistered", reference);

        // The reference is appended as given, without quoting.
        await RunCommandAsync("services:delete "+reference, ct);
    }

    protected abstract Task RunCommandAsync(string arguments, CancellationToken ct = default); 

    private static string GetServiceJson(ServiceRegistration serviceRegistration)
    {
        // Serializes the registration with enums written as names, then wraps the JSON as a
        // quoted, escaped string literal so it travels as one argument; for example {"a":1}
        // becomes "{\"a\":1}".
        return JsonConvert.ToString(JsonConvert.SerializeObject(serviceRegistration, new StringEnumConverter()));
    }
}
