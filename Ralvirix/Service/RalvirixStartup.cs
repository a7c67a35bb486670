/*
 * Adds the Ralvirix services on top of the base Startup registrations: scoped terminal and job
 * managers, a singleton describing the database server, and a Firebird Entity Framework context
 * factory. The info provider and the context options both bind the same DB configuration section.
 */
using System.IO;
using Core.Common;
using Core.Service;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ralvirix.Core;
using Ralvirix.Core.Database;

namespace Ralvirix.Service
{
    public class RalvirixStartup : Startup
    {
        public RalvirixStartup(IConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Base registrations come first. For a single resolution of the same interface, Microsoft
        /// dependency injection returns the last registration, so the Ralvirix managers take
        /// precedence.
        /// </summary>
        public override void ConfigureServices(IServiceCollection services)
        {
            // Call base configure services method
            base.ConfigureServices(services);

            // Register services
            // Inject new managers instead of existing ones
            services.AddScoped<global::Core.Core.ITerminalManager, RalvirixTerminalManager>();
            services.AddScoped<global::Core.Core.IJobManager, RalvirixJobManager>();

            // Database: Information provider for meta-data
            services.AddSingleton<Core.Database.IDatabaseServerInfoProvider>(provider => new Core.Database.DatabaseServerInfoProvider()
            {
                DatabaseServerPath = PathManager.PathToDatabaseServer,
                DatabaseSettings = Configuration.GetSection("DB").Get<Core.Database.DatabaseSettings>()
            });
            
            /* Database: Entity Framework */
            services.AddDbContextFactory<global::Core.Database.BaseDbContext, RalvirixDbContextFactory>((DbContextOptionsBuilder options) =>
            {
                var settings = Configuration.GetSection("DB").Get<Core.Database.DatabaseSettings>();

                // The database file is always database.fdb under PathManager.PathToData. Only the
                // server, user, password and port come from settings, while dialect 3, UTF-8 and
                // pooling are fixed for every connection.
                FbConnectionStringBuilder connectionStringBuilder = new FbConnectionStringBuilder
                {
                    DataSource = settings.DbServer,
                    Database = Path.Combine(PathManager.PathToData, "database.fdb"),
                    UserID = settings.DbUser,
                    Password = settings.DbPwd,
                    Port = settings.DbPort,
                    Charset = FbCharset.Utf8.ToString(),
                    ServerType = FbServerType.Default,
                    Dialect = 3,
                    PacketSize = 8192,
                    Pooling = true
                };
                // The Singleton argument makes the context factory and its options live for the
                // whole application.
                options.UseFirebird(connectionStringBuilder.ConnectionString);
            }, ServiceLifetime.Singleton);
        }
    }
}
