/*
 * Runs each repository operation on its own short-lived context from the factory, so nothing stays
 * tracked between calls and every write is saved at once. Entities read here come back detached,
 * so a change is saved by passing the whole entity to UpdateAsync.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public class Repository<TEntity> : IRepository<TEntity> where TEntity : class, IPersistenceEntity
    {
        protected readonly IDbContextFactory<ElasticAdapterDbContext> contextFactory;

        public Repository(IDbContextFactory<ElasticAdapterDbContext> contextFactory)
        {
            this.contextFactory = contextFactory ?? throw new System.ArgumentNullException(nameof(contextFactory));
        }

        public async Task AddAsync(TEntity entity)
        {
            await AddRangeAsync(new[] { entity });
        }

        public async Task AddRangeAsync(IEnumerable<TEntity> entities)
        {
            await using var context = contextFactory.GetDbContext();
            await context.AddRangeAsync(entities);
            await context.SaveChangesAsync();
        }

        public async Task UpdateAsync(TEntity entity)
        {
            await using var context = contextFactory.GetDbContext();
            // This fresh context never tracked the entity, so Update marks it and the entities it
            // reaches as modified before saving.
            context.Update(entity);
            await context.SaveChangesAsync();
        }

        public IEnumerable<TEntity> GetAll()
        {
            using var context = contextFactory.GetDbContext();
            // Copied into a list before the context is disposed; returning the set itself would
            // query a disposed context later.
            return new List<TEntity>(context.Set<TEntity>());
        }

        public TEntity Get(object[] keyvalues)
        {
            using var context = contextFactory.GetDbContext();
            // Returns null when no row has these key values.
            return context.Find<TEntity>(keyvalues);
        }

        public async Task DeleteAsync(IEnumerable<TEntity> entities)
        {
            await using var context = contextFactory.GetDbContext();
            context.RemoveRange(entities);
            await context.SaveChangesAsync();
        }
    }
}
