/*
 * Sets up the service's dependency container and, through Program, hands it to the microservice
 * host. OnInitialize registers the configuration types, the mapper config, the server gateway, two
 * database contexts with their repositories, the managers, the MQTT client, two event brokers and
 * three hosted services. The two brokers share one constructor shape but are each built from a
 * different MQTT client configuration. GetBrokerParams assembles their named constructor
 * arguments, and its resolves only run when a broker is built.
 */
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Mapper;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Services;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway;
using Braroro.Elvovia.TC.Libs.Messaging.Mqtt;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter
{
    public sealed class DependencyFactory :
    Braroro.Elvovia.Libs.DependencyInjection.DependencyFactoryBase<DependencyFactory>
    {
        protected override void OnInitialize()
        {
            this.RegisterConfig<IElasticConfig, ElasticConfig>();
            this.RegisterConfig<IDenmRestClientConfig, DenmRestClientConfig>();
            this.RegisterConfig<ISyncServiceConfig, SyncServiceConfig>();
            this.RegisterConfig<IMessageServiceConfig, MessageServiceConfig>();
            this.RegisterConfig<ILogErrorMessageServiceConfig, LogErrorMessageServiceConfig>();

            // Mapping
            RegisterTypeAsSingleton<IMapperConfig, MapperConfig>(typeof(MapperConfig).FullName);
		
            this.UseOmniaServerGateway();

            // ElasticAdapterDbContext
            RegisterType<IDbContextFactory<ElasticAdapterDbContext>, DbContextFactory>();
            RegisterType<IRepository<EventInstance>, Repository<EventInstance>>();
            RegisterType<IRepository<EventParameter>, Repository<EventParameter>>();

            //LogErrorMessageDbContext
            RegisterType<IDbContextFactory<LogErrorMessageDbContext>, LogErrorDbContextFactory>();
            // Error messages have their own context factory and repository, separate from the
            // event tables registered above.
            RegisterType<IRepository<LogErrorMessage>, LogErrorMessageRepository<LogErrorMessage>>();

            // Managers
            RegisterTypeAsSingleton<IEventInstanceManager, EventInstanceManager>();
            RegisterTypeAsSingleton<IOmniaEventManager, OmniaEventManager>();
            RegisterTypeAsSingleton<IDenmEventManager, DenmEventManager>();
            RegisterTypeAsSingleton<ILogErrorMessageManager, LogErrorMessageManager>();

            // PubSub
            RegisterType<IMqttClient, MqttClient>();
            // The lambda defers resolving IElasticConfig until a broker is actually built. This
            // broker is built from the ElasticMqttClient section, while the DENM broker below uses
            // DenmMqttClient.
            RegisterType<IElasticEventBroker, ElasticEventBroker>(() => GetBrokerParams(Resolve<IElasticConfig>().ElasticMqttClient));
            RegisterType<IDenmEventBroker, DenmEventBroker>(() => GetBrokerParams(Resolve<IElasticConfig>().DenmMqttClient));

            // Services (hosted services)
            this.RegisterService<MessageService>();
            this.RegisterService<SyncService>();
            this.RegisterService<LogErrorMessageService>();
        }

        /// <summary>
        /// The tuple keys "client", "config" and "serializer" match the parameter names of both
        /// broker constructors. The MQTT client is built from the given per-broker config, while
        /// the pub/sub config and the JSON serializer are resolved from the container and are the
        /// same for both brokers.
        /// </summary>
        private System.Tuple<string, object>[] GetBrokerParams(Libs.Messaging.Mqtt.Config.IMqttConfiguration config)
            => new[] {
                new System.Tuple<string, object>("client", this.ResolveMqttClient(config)),
                new System.Tuple<string, object>("config", Resolve<Libs.PubSub.Config.IPubSubConfig>()),
                new System.Tuple<string, object>("serializer", Resolve<Braroro.Elvovia.Libs.Serialization.IJsonSerializer>()),
            };
    }
}
