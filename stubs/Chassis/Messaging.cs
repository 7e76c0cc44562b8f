// Stand-in for the maker's MQTT messaging library (not served): one MQTTnet connection per
// configuration, opened on first use.
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Messaging.Mqtt.Config;
using MQTTnet;

namespace Braroro.Elvovia.TC.Libs.Messaging.Mqtt.Config
{
    public interface IMqttConfiguration
    {
        string Host { get; }
        int Port { get; }
    }

    public class MqttConfiguration : IMqttConfiguration
    {
        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 1883;
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging.Mqtt
{
    public interface IMqttClient
    {
        event Action<string, byte[]> MessageReceived;
        void Subscribe(string topic);
        void Publish(string topic, byte[] payload);
    }

    public sealed class MqttClient : IMqttClient
    {
        private readonly MQTTnet.IMqttClient client = new MqttClientFactory().CreateMqttClient();
        private readonly IMqttConfiguration config;

        public event Action<string, byte[]> MessageReceived;

        public MqttClient(IMqttConfiguration config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            client.ApplicationMessageReceivedAsync += e =>
            {
                MessageReceived?.Invoke(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray());
                return Task.CompletedTask;
            };
        }

        public void Subscribe(string topic)
        {
            Connect();
            client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(topic).Build()).GetAwaiter().GetResult();
            Logger.Info($"Subscribed to {topic} on {config.Host}:{config.Port}");
        }

        public void Publish(string topic, byte[] payload)
        {
            Connect();
            client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build()).GetAwaiter().GetResult();
        }

        private void Connect()
        {
            lock (client)
                if (!client.IsConnected)
                    client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(config.Host, config.Port).Build()).GetAwaiter().GetResult();
        }
    }

    public static class MqttExtensions
    {
        private static readonly ConditionalWeakTable<IMqttConfiguration, IMqttClient> clients = new ConditionalWeakTable<IMqttConfiguration, IMqttClient>();

        public static IMqttClient ResolveMqttClient(this IDependencyResolver resolver, IMqttConfiguration config)
            => clients.GetValue(config, c => resolver.Resolve<IMqttClient>(new Tuple<string, object>("config", c)));
    }
}
