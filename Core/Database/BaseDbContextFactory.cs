using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Core.Database;

/// <summary>
/// Wrapper for BaseDbContext implementations, supporting concurrent database connections and overcoming the limits of only allowing a single connection
/// </summary>
public abstract class BaseDbContextFactory : IDbContextFactory<BaseDbContext>
{
    /// <summary>
    /// Counts free slots; each successful wait must be matched by exactly one Release.
    /// </summary>
    private readonly SemaphoreSlim _dbContextMutex;

    // Maximum amount of connection at a time (the connection count should be greater than the expected amount of concurrent requests)
    private const int MaxCount = 50;

    // Time to wait for acquiring a context
    private const int DefaultTimeout = 10000;

    public abstract BaseDbContext CreateDbContext();

    /// <summary>
    /// Creates async DbContextFactory using DbContext
    /// </summary>
    protected BaseDbContextFactory()
    {
        // No maximum given, so surplus releases raise the count above MaxCount.
        _dbContextMutex = new SemaphoreSlim(MaxCount);
    }

    /// <summary>
    /// Runs synchronously and ignores the token; neither this nor CreateDbContext takes a slot,
    /// only AcquireDbContextAsync does.
    /// </summary>
    public Task<BaseDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(CreateDbContext());

    /// <summary>
    /// Disposable that wraps the DbContext that was acquired
    /// </summary>
    public sealed class DbContextWrapper : IDisposable
    {
        private readonly BaseDbContextFactory _factory;

        public BaseDbContext Context { get; }

        /// <summary>
        /// Wrapping constructor
        /// </summary>
        public DbContextWrapper(BaseDbContextFactory factory, BaseDbContext context)
        {
            Context = context;
            _factory = factory;
        }

        /// <summary>
        /// Dispose exactly once per acquisition, or the slot count drifts from 50.
        /// </summary>
        public void Dispose()
        {
            // The context is disposed before its slot is freed, so slots never outnumber live
            // contexts.
            Context?.Dispose();
            _factory.ReleaseDbContext();
        }
    }

    /// <summary>
    /// Acquires a BaseDbContext within the maximum count at the same time, or throws if not acquired within the default timeout.
    /// </summary>
    /// <returns>Awaitable Task to be used in using declaration</returns>
    /// <exception cref="InvalidOperationException">If DbContext could not be acquired in the timeout</exception>
    public async Task<DbContextWrapper> AcquireDbContextAsync(CancellationToken token = default)
    {
        return await AcquireDbContextAsync(DefaultTimeout, token);
    }

    /// <summary>
    /// Acquires a BaseDbContext within the maximum count at the same time, or throws if not acquired within the given timeout.
    /// </summary>
    /// <param name="timeout">Time to wait for in milliseconds</param>
    /// <returns>Awaitable Task to be used in using declaration</returns>
    /// <exception cref="InvalidOperationException">If DbContext could not be acquired in the timeout</exception>
    public async Task<DbContextWrapper> AcquireDbContextAsync(int timeout, CancellationToken token = default)
    {
        // WaitAsync returns false on timeout, leading to the throw below, and throws
        // OperationCanceledException when the token is cancelled; a timeout of -1 waits
        // indefinitely.
        if (await _dbContextMutex.WaitAsync(timeout, token))
        {
            var baseDbContext = await CreateDbContextAsync(token);
            return new DbContextWrapper(this, baseDbContext);
        }

        throw new InvalidOperationException("DbContext could not be acquired");
    }

    /// <summary>
    /// After the DbContext was acquired and disposed, release it for it to be available again
    /// </summary>
    public void ReleaseDbContext()
    {
        // Only for slots taken by AcquireDbContextAsync; DbContextWrapper.Dispose already calls
        // this.
        _dbContextMutex.Release();
    }
}
