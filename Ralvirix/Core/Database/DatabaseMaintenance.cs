using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Database;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Microsoft.EntityFrameworkCore;
using NLog;

namespace Ralvirix.Core.Database
{
    /// <summary>
    /// Changes settings of the Firebird database through the Firebird services API rather than
    /// through Entity Framework.
    /// </summary>
    public class DatabaseMaintenance
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly BaseDbContextFactory _dbContextFactory;
        private readonly IDatabaseServerInfoProvider _databaseInfo;

        public DatabaseMaintenance(BaseDbContextFactory dbContextFactory, IDatabaseServerInfoProvider databaseInfo)
        {
            _dbContextFactory = dbContextFactory;
            _databaseInfo = databaseInfo;
        }

        public async Task DisableAutomaticSweepingAsync(CancellationToken ct)
        {
            string connectionString;
            // The context is used only to read the connection string. It is disposed before the
            // service call, so it is not held during it.
            using (var db = await _dbContextFactory.AcquireDbContextAsync(ct))
            {
                connectionString = db.Context.Database.GetConnectionString();
            }

            try
            {
                var settings = _databaseInfo.DatabaseSettings;
                // The user and password from the DB settings replace those in the connection
                // string. Both become null when no settings were configured.
                var builder = new FbConnectionStringBuilder(connectionString)
                {
                    UserID = settings?.DbUser,
                    Password = settings?.DbPwd
                };
                var configuration = new FbConfiguration(builder.ConnectionString);
                // In Firebird a sweep interval of 0 turns automatic sweeping off.
                await configuration.SetSweepIntervalAsync(0, ct);
                Logger.Info("Automatic sweeping disabled (database server at {0})", _databaseInfo.DatabaseServerPath);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the caller carries on. A failure to
                // acquire the context happens before the try and is not caught.
                Logger.Warn(e, "Automatic sweeping could not be disabled; the database stays as it is");
            }
        }
    }
}
