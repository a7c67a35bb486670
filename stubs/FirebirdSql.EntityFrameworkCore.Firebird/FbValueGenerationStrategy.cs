// Stand-in for FirebirdSql.EntityFrameworkCore.Firebird, which is not served here (see FbDbContextOptionsBuilderExtensions).
namespace FirebirdSql.EntityFrameworkCore.Firebird.Metadata
{
    public enum FbValueGenerationStrategy
    {
        None,
        SequenceTrigger,
        IdentityColumn
    }
}
