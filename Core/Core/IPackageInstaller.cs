/*
 * Asynchronous install and update operations for the package.
 */
using System.Threading.Tasks;

namespace Core.Core
{
    public interface IPackageInstaller
    {
        Task InstallAsync();

        Task UpdateAsync();
    }
}
