/*
 * Provides the Windows-only service. On database setup it applies pending Entity Framework
 * migrations and then turns off Firebird automatic sweeping, and it returns RalvirixStartup as its
 * startup type.
 */
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Core.Application;
using Core.Service;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ralvirix.Core.Database;
using Core.Common;
using Core.Database;

namespace Ralvirix.Service
{
    [SupportedOSPlatform("windows")]
    public class RalvirixService : FennoNoServiceBase
    {
        public RalvirixService(IConfiguration configuration, Options options)
        : base(configuration, options)
        {
        }

        protected override async Task SetupDatabaseAsync(IServiceProvider serviceProvider)
        {
            // GetRequiredService throws if either service is not registered, which stops setup
            // before any migration.
            var dbContextFactory = serviceProvider.GetRequiredService<BaseDbContextFactory>();
            IDatabaseServerInfoProvider databaseInfo = serviceProvider.GetRequiredService<IDatabaseServerInfoProvider>();

            // Perform a migration
            using (var db = await dbContextFactory.AcquireDbContextAsync(Cts.Token))
            {
                // The context from the migration step is disposed at the end of the using block,
                // before maintenance begins. Both steps observe the base class cancellation token
                // Cts.
                await db.Context.Database.MigrateAsync(Cts.Token);
            }

            // Disable automatic sweeping
            DatabaseMaintenance dbMaintenance = new DatabaseMaintenance(dbContextFactory, databaseInfo);
            // This runs only after MigrateAsync completes, so a failed migration throws and leaves
            // sweeping unchanged.
            await dbMaintenance.DisableAutomaticSweepingAsync(Cts.Token);
        }

        protected override Type GetStartup()
        {
            return typeof(RalvirixStartup);
        }
    }
}
