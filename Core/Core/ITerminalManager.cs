/*
 * Asynchronous contract for managing terminals by id. It covers creating or updating, deleting,
 * resetting one or all, refreshing configuration, and lookups by id, by list of ids, by address,
 * or of all terminals. Every method except UpdateLicenseAsync takes a CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Core.Controllers.DTOs;
using Core.Database.Model;
using Core.Network.Model;

namespace Core.Core
{
    public interface ITerminalManager
    {
        Task<CreateTerminalOutputDto> CreateOrUpdateAsync(string id, TerminalModel terminalModel, CancellationToken ct);
        /// <summary>
        /// Returns a list of strings as the result of the deletion.
        /// </summary>
        Task<List<string>> DeleteAsync(string terminalId, CancellationToken ct);
        Task ResetAsync(string terminalId, CancellationToken ct = default);
        Task RefreshConfigAsync(string terminalId, bool force, CancellationToken ct = default);
        Task ResetAllAsync(CancellationToken ct);
        Task<Database.Model.Terminal> FindAsync(string terminalId, CancellationToken ct = default);
        Task<List<Database.Model.Terminal>> FindAsync(List<string> terminalIds, CancellationToken ct = default);
        Task<Database.Model.Terminal> FindByAddressAsync(string terminalAddress, CancellationToken ct);
        Task<List<Database.Model.Terminal>> GetAllAsync(CancellationToken ct);
        Task UpdateLicenseAsync(License license);
        /// <summary>
        /// Returns the terminal after its capabilities and platform information are updated.
        /// </summary>
        Task<Database.Model.Terminal> UpdateCapabilitiesAndPlatformInfoAsync(Database.Model.Terminal terminal, CancellationToken ct);
    }
}
