/*
 * Creates a new log-error context on each request and makes sure its database and tables exist
 * before returning it; the caller owns and disposes the context.
 */
using Microsoft.EntityFrameworkCore;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public class LogErrorDbContextFactory : IDbContextFactory<LogErrorMessageDbContext>
    {
        // Two first uses at once would both create the tables.
        private static readonly object creation = new object();

        public LogErrorMessageDbContext GetDbContext()
        {
            var context = new LogErrorMessageDbContext();

            lock (creation)
                context.Database.EnsureCreated();
            return context;
        }
    }
}
