/*
 * Entry point that starts the service host with the shared DependencyFactory instance.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter
{
    public static class Program {
        public static async Task Main()
            => await ServiceProgram.Main(DependencyFactory.Instance);
    }
}
