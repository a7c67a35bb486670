/*
 * Asynchronous job handling per terminal. Starting a job returns a list of strings, finishing
 * reports success as a boolean, and releasing jobs accepts a cancellation token.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Core.Controllers.DTOs;

namespace Core.Core
{
    public interface IJobManager
    {
        Task<List<string>> StartJobAsync(string terminalId, int jobId, JobStartDto jobStart);

        Task<bool> FinishJobAsync(string terminalId, int jobId, bool success);

        Task ReleaseJobsAsync(string terminalId, JobReleaseInputDto jobRelease, System.Threading.CancellationToken ct = default);
    }
}
