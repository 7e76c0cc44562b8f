// Stand-in for the maker's dependency injection library (not served): a small container that builds
// each registered class through its constructor, filling its parameters from the given (name, value)
// pairs and from the registrations; a singleton is built once.
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.Rest;
using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
using Braroro.Elvovia.TC.Libs.PubSub.Config;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    public interface IDependencyResolver
    {
        T Resolve<T>(params Tuple<string, object>[] arguments);
        IEnumerable<T> ResolveAll<T>();
    }

    public interface IDependencyFactory : IDependencyResolver
    {
        void RegisterTypeAsSingleton<TInterface, TClass>(string name = null) where TClass : TInterface;
        void RegisterInstance<TInterface>(TInterface instance);
    }

    public abstract class DependencyFactoryBase<T> : IDependencyFactory where T : DependencyFactoryBase<T>, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() =>
        {
            var factory = new T();
            factory.Initialize();
            return factory;
        });

        public static T Instance => instance.Value;

        private readonly Dictionary<Type, Dictionary<string, Registration>> registrations = new Dictionary<Type, Dictionary<string, Registration>>();

        private sealed class Registration
        {
            public Type Type { get; init; }
            public bool IsSingleton { get; init; }
            public Func<Tuple<string, object>[]> Arguments { get; init; }
            public object Instance { get; set; }
        }

        protected abstract void OnInitialize();

        private void Initialize()
        {
            // The chassis' own services, then the program's.
            RegisterInstance<IDependencyResolver>(this);
            RegisterType<IJsonSerializer, JsonSerializer>();
            RegisterTypeAsSingleton<IMapperResolver, MapperResolver>();
            RegisterType<IRestClient, RestClient>();
            RegisterType<IPubSubConfig, PubSubConfig>();
            OnInitialize();
        }

        public void RegisterType<TInterface, TClass>() where TClass : TInterface
            => Register<TInterface>(null, new Registration { Type = typeof(TClass) });

        public void RegisterType<TInterface, TClass>(Func<Tuple<string, object>[]> arguments) where TClass : TInterface
            => Register<TInterface>(null, new Registration { Type = typeof(TClass), Arguments = arguments });

        public void RegisterTypeAsSingleton<TInterface, TClass>(string name = null) where TClass : TInterface
            => Register<TInterface>(name, new Registration { Type = typeof(TClass), IsSingleton = true });

        public void RegisterInstance<TInterface>(TInterface instance)
            => Register<TInterface>(null, new Registration { Type = instance.GetType(), IsSingleton = true, Instance = instance });

        private void Register<TInterface>(string name, Registration registration)
        {
            if (!registrations.TryGetValue(typeof(TInterface), out var named))
                registrations[typeof(TInterface)] = named = new Dictionary<string, Registration>();
            named[name ?? string.Empty] = registration;
        }

        public TResult Resolve<TResult>(params Tuple<string, object>[] arguments)
            => (TResult)Resolve(typeof(TResult), arguments);

        public IEnumerable<TResult> ResolveAll<TResult>()
            => registrations.TryGetValue(typeof(TResult), out var named)
                ? named.Values.Select(r => (TResult)Get(r, Array.Empty<Tuple<string, object>>())).ToList()
                : new List<TResult>();

        private object Resolve(Type type, Tuple<string, object>[] arguments)
        {
            if (registrations.TryGetValue(type, out var named) && named.TryGetValue(string.Empty, out var registration))
                return Get(registration, arguments);
            if (type.IsClass && !type.IsAbstract)
                return Create(type, arguments);
            throw new InvalidOperationException($"No registration for {type.FullName}");
        }

        private object Get(Registration registration, Tuple<string, object>[] arguments)
        {
            if (!registration.IsSingleton)
                return Create(registration.Type, arguments.Concat(registration.Arguments?.Invoke() ?? Array.Empty<Tuple<string, object>>()).ToArray());
            lock (registration)
                return registration.Instance ??= Create(registration.Type, arguments);
        }

        private object Create(Type type, Tuple<string, object>[] arguments)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var values = constructor.GetParameters()
                .Select(p => arguments.FirstOrDefault(a => a.Item1 == p.Name) is { } given ? given.Item2 : Resolve(p.ParameterType, Array.Empty<Tuple<string, object>>()))
                .ToArray();
            return constructor.Invoke(values);
        }
    }
}
