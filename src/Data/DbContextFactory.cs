namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public class DbContextFactory : IDbContextFactory<ElasticAdapterDbContext>
    {
        public ElasticAdapterDbContext GetDbContext()
        {
            var context = new ElasticAdapterDbContext();

            context.Database.EnsureCreated();
            return context;
        }
    }
}
