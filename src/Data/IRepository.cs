/*
 * Declares the storage contract: a marker for storable entities, a factory that hands out database
 * contexts, and the generic add, update, read and delete operations the managers use.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public interface IPersistenceEntity { }

    public interface IDbContextFactory<out TContext> where TContext : DbContext
    {
        TContext GetDbContext();
    }

    public interface IRepository<TEntity> where TEntity : class, IPersistenceEntity
    {
        Task AddAsync(TEntity entity);
        Task AddRangeAsync(IEnumerable<TEntity> entities);
        Task UpdateAsync(TEntity entity);
        IEnumerable<TEntity> GetAll();
        TEntity Get(object[] keyvalues);
        Task DeleteAsync(IEnumerable<TEntity> entities);
    }
}
