// Stand-in for the maker's microservice chassis (not served): runs every registered hosted service
// in a .NET generic host until Ctrl+C or SIGTERM (or the token), then stops them.
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class ServiceProgram
    {
        public static async Task Main(IDependencyResolver resolver, CancellationToken cancellationToken = default)
        {
            using var host = new HostBuilder()
                .UseConsoleLifetime(options => options.SuppressStatusMessages = true)
                .ConfigureServices(services =>
                {
                    foreach (var service in resolver.ResolveAll<IHostedService>())
                        services.AddSingleton(service);
                })
                .Build();
            await host.RunAsync(cancellationToken);
        }
    }
}
