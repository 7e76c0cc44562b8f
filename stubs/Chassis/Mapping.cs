// Stand-in for the maker's AutoMapper wrapper (not served): mapping through AutoMapper 14, with the
// maps of every registered IMapperConfig.
using System.Linq;
using AutoMapper;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;

namespace Braroro.Elvovia.TC.Libs.Mapping.AutoMapper
{
    public abstract class MapperConfigBase : Profile, IMapperConfig
    {
        protected abstract void OnRegisterMappings();

        internal Profile Register()
        {
            OnRegisterMappings();
            return this;
        }
    }

    public sealed class MapperResolver : IMapperResolver
    {
        private readonly IMapper mapper;

        public MapperResolver(IDependencyResolver resolver)
            => mapper = new MapperConfiguration(cfg =>
            {
                foreach (var config in resolver.ResolveAll<IMapperConfig>().OfType<MapperConfigBase>())
                    cfg.AddProfile(config.Register());
            }).CreateMapper();

        public T Map<T>(object source) => mapper.Map<T>(source);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
            => mapper.Map(source, destination);
    }
}
