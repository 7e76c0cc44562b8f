namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public class DbContextFactory : IDbContextFactory<ElasticAdapterDbContext>
    {
        // Two first uses at once would both create the tables.
        private static readonly object creation = new object();

        public ElasticAdapterDbContext GetDbContext()
        {
            var context = new ElasticAdapterDbContext();

            lock (creation)
                context.Database.EnsureCreated();
            return context;
        }
    }
}
