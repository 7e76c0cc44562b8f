/*
 * Generic repository over the log-error database that opens a fresh context from the factory for
 * each call and disposes it before returning. As a result, the context no longer tracks the
 * entities it returns, and writes take them back in through Update or Remove on a new context.
 * Each write saves at once, and single-entity adds go through the range path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public class LogErrorMessageRepository<TEntity> : IRepository<TEntity> where TEntity: class,IPersistenceEntity
    {
        protected readonly IDbContextFactory<LogErrorMessageDbContext> contextFactory ;
       
        public LogErrorMessageRepository(IDbContextFactory<LogErrorMessageDbContext> contextFactory)
        {
            this.contextFactory = contextFactory ?? throw new System.ArgumentNullException(nameof(contextFactory));
        }

        public async Task AddAsync(TEntity entity)
        {
            await AddRangeAsync(new[] { entity });
        }

        public async Task AddRangeAsync(IEnumerable<TEntity> entities)
        {
            using (var context = contextFactory.GetDbContext())
            {
                await context.AddRangeAsync(entities);
                await context.SaveChangesAsync();
            }
        }

        public async Task UpdateAsync(TEntity entity)
        {
            await using var context  = contextFactory.GetDbContext();
            
            
                // Update attaches the detached entity as modified, so all its mapped columns are
                // written, not only the changed ones.
                context.Update(entity);
                await context.SaveChangesAsync();
            
        }

        public IEnumerable<TEntity> GetAll()
        {
            using (var context = contextFactory.GetDbContext())
            {

                // The rows are copied into a list while the context is still open; returning the
                // set itself would query a disposed context when enumerated.
                return new List<TEntity>(context.Set<TEntity>());
            }
        }

        public TEntity GetOrAdd(object[] keyvalues, System.Func<TEntity> entityFactory)
        {
            using (var context = contextFactory.GetDbContext())
            {
                // Find looks up by primary key, so keyvalues must match the key's properties in
                // number, type and order; when no row matches it gives null.
                var entity = context.Find<TEntity>(keyvalues);

                if (entity == null)
                {
                    // The factory runs only when no row matches the key.
                    entity = entityFactory();
                    context.Add(entity);
                    context.SaveChanges();
                }
                return entity;
            }
        }

        public TEntity Get(object[] keyvalues)
        {
            using (var context = contextFactory.GetDbContext())
            {
                return context.Find<TEntity>(keyvalues);
            }
        }

        public async Task DeleteAsync(IEnumerable<TEntity> entities)
        {
            await using var context  = contextFactory.GetDbContext();
       
                context.RemoveRange(entities);
                await context.SaveChangesAsync();
            
        }

        public async Task DeleteAsync(TEntity entity)
        {
            await using var context  = contextFactory.GetDbContext();
                context.Remove(entity);
                await context.SaveChangesAsync();
            
        }

        public TEntity[] Clear()
        {
            using (var context = contextFactory.GetDbContext())
            {
                // Every row is loaded into memory first so that the deleted entities can be
                // returned to the caller.
                var result = context.Set<TEntity>().ToArray();

                {
                    context.RemoveRange(result);
                    context.SaveChanges();
                }
                return result;
            }
        }
    }
}
