using System.Threading;
using System.Threading.Tasks;

namespace Core.Service;

/// <summary>
/// Publishes or withdraws the service; unregistering needs only the Reference given at
/// registration.
/// </summary>
public interface IServiceRegisterer
{
    Task RegisterAsync(ServiceRegistration service, CancellationToken ct = default);

    Task UnregisterAsync(string reference, CancellationToken ct = default);
}
