// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird, which is not served here: gives the model
// Firebird's identifier length, which EF Core uses to shorten column names.
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure
{
    public class FbOptionsExtension : IDbContextOptionsExtension
    {
        public const int MaxIdentifierLength = 31;

        public DbContextOptionsExtensionInfo Info => new ExtensionInfo(this);

        public void ApplyServices(IServiceCollection services)
        {
            new EntityFrameworkServicesBuilder(services).TryAdd<IConventionSetPlugin, IdentifierLengthPlugin>();
        }

        public void Validate(IDbContextOptions options)
        {
        }

        private sealed class IdentifierLengthPlugin : IConventionSetPlugin, IModelInitializedConvention
        {
            public ConventionSet ModifyConventions(ConventionSet conventionSet)
            {
                conventionSet.ModelInitializedConventions.Add(this);
                return conventionSet;
            }

            public void ProcessModelInitialized(IConventionModelBuilder modelBuilder, IConventionContext<IConventionModelBuilder> context)
            {
                modelBuilder.HasAnnotation(RelationalAnnotationNames.MaxIdentifierLength, MaxIdentifierLength);
            }
        }

        private sealed class ExtensionInfo : DbContextOptionsExtensionInfo
        {
            public ExtensionInfo(IDbContextOptionsExtension extension) : base(extension)
            {
            }

            public override bool IsDatabaseProvider => false;

            public override string LogFragment => "using Firebird identifier length ";

            public override int GetServiceProviderHashCode() => 0;

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
                debugInfo["Fb:MaxIdentifierLength"] = MaxIdentifierLength.ToString();
            }
        }
    }
}
