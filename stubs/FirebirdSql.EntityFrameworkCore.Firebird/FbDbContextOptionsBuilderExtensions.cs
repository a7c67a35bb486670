// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird, which is not served here. UseFirebird keeps the
// context's tables in SQLite, in the file that the Firebird connection string names as its database, and
// names columns under Firebird's 31-character identifier limit so that they match the Firebird migrations.
using System.Data.Common;
using FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore
{
    public static class FbDbContextOptionsBuilderExtensions
    {
        public static DbContextOptionsBuilder UseFirebird(this DbContextOptionsBuilder optionsBuilder, string connectionString)
        {
            var firebird = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var database = firebird.TryGetValue("database", out var value) || firebird.TryGetValue("initial catalog", out value)
                ? value.ToString()
                : throw new System.ArgumentException("The connection string names no database", nameof(connectionString));

            optionsBuilder.UseSqlite(new SqliteConnectionStringBuilder { DataSource = database }.ToString());
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(new FbOptionsExtension());
            return optionsBuilder;
        }
    }
}
