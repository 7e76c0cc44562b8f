// Stand-in for the maker's publish/subscribe library (not served): a broker over an IMqttClient that
// deserializes what arrives on its topics, keeps what IsValid passes and raises MessageReceived, and
// serializes and publishes what it is given.
using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Messaging.Mqtt;
using Braroro.Elvovia.TC.Libs.PubSub.Config;

namespace Braroro.Elvovia.TC.Libs.PubSub.Config
{
    public interface IPubSubConfig { }

    public class PubSubConfig : IPubSubConfig { }
}

namespace Braroro.Elvovia.TC.Libs.PubSub
{
    public class MessageBaseEventArgs<T> : EventArgs
    {
        public MessageBaseEventArgs() { }

        public MessageBaseEventArgs(string topic, T message) => (Topic, Message) = (topic, message);

        public string Topic { get; set; }
        public T Message { get; set; }
    }

    public interface IPubSubBroker<TMessage, TArgs> where TArgs : MessageBaseEventArgs<TMessage>
    {
        event EventHandler<TArgs> MessageReceived;
        void Subscribe(IEnumerable<string> topics);
        void Send(IEnumerable<string> topics, TMessage message);
    }

    public abstract class PubSubBrokerBase<TMessage, TArgs> : IPubSubBroker<TMessage, TArgs> where TArgs : MessageBaseEventArgs<TMessage>
    {
        private readonly IMqttClient client;

        public event EventHandler<TArgs> MessageReceived;

        protected PubSubBrokerBase(IMqttClient client, IPubSubConfig config)
            => this.client = client ?? throw new ArgumentNullException(nameof(client));

        protected abstract byte[] OnSerialize(TMessage message);
        protected abstract TMessage OnDeserialize(byte[] message);
        protected abstract bool IsValid(TMessage message);

        public void Subscribe(IEnumerable<string> topics)
        {
            client.MessageReceived -= OnMessage;
            client.MessageReceived += OnMessage;
            foreach (var topic in topics)
                client.Subscribe(topic);
        }

        public void Send(IEnumerable<string> topics, TMessage message)
        {
            var payload = OnSerialize(message);
            foreach (var topic in topics)
                client.Publish(topic, payload);
        }

        private void OnMessage(string topic, byte[] payload)
        {
            TMessage message;
            try
            {
                message = OnDeserialize(payload);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Unable to deserialize message on {topic}", ex);
                return;
            }
            if (IsValid(message))
                MessageReceived?.Invoke(this, (TArgs)Activator.CreateInstance(typeof(TArgs), topic, message));
        }
    }
}
