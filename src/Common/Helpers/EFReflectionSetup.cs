using Microsoft.EntityFrameworkCore;

namespace Talrenia.Common.Helpers
{
    public interface IEFReflectionSetup<TDbContext> where TDbContext : DbContext
    {
        void ConfigureContext(TDbContext dbContext);
    }

    /// <summary>
    /// Reads the context's model once at start-up, so EF builds and validates its mapping then and
    /// a broken mapping fails the start instead of the first request.
    /// </summary>
    public class EFReflectionSetup<TDbContext> : IEFReflectionSetup<TDbContext> where TDbContext : DbContext
    {
        public void ConfigureContext(TDbContext dbContext)
        {
            foreach (var entityType in dbContext.Model.GetEntityTypes())
            {
                _ = entityType.GetTableName();
            }
        }
    }
}
