using Core.Database;
using Microsoft.EntityFrameworkCore;

namespace Ralvirix.Core.Database
{
    public class RalvirixDbContextFactory : BaseDbContextFactory
    {
        private readonly DbContextOptions<BaseDbContext> _options;

        public RalvirixDbContextFactory(DbContextOptions<BaseDbContext> options)
        {
            _options = options;
        }

        /// <summary>
        /// Every context is a RalvirixDatabaseContext, so the model additions above always apply.
        /// All contexts share the one options instance.
        /// </summary>
        public override BaseDbContext CreateDbContext()
        {
            return new RalvirixDatabaseContext(_options);
        }
    }
}
