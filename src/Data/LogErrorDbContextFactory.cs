using Microsoft.EntityFrameworkCore;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public class LogErrorDbContextFactory : IDbContextFactory<LogErrorMessageDbContext>
    {
        public LogErrorMessageDbContext GetDbContext()
        {
            var context = new LogErrorMessageDbContext();

            context.Database.EnsureCreated();
            return context;
        }
    }
}
