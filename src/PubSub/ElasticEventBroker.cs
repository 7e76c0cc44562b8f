/*
 * Receives and sends EventMessage payloads over MQTT as JSON. The factory builds it from the
 * Elastic MQTT client config. On receipt it keeps the raw payload text on the message, so later
 * validation failures can be logged with the original input.
 */
using System;
using System.Text;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Messaging.Mqtt;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub
{
    public sealed class ElasticEventBroker : PubSubBrokerBase<EventMessage, EventMessageEventArgs>, IElasticEventBroker
    {
        private readonly IJsonSerializer serializer;

        public ElasticEventBroker(IMqttClient client, Libs.PubSub.Config.IPubSubConfig config, IJsonSerializer serializer) : base(client, config)
            => this.serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));

        protected override byte[] OnSerialize(EventMessage message)
            => this.serializer.SerializeBytes(message);
        protected override EventMessage OnDeserialize(byte[] message) {
            EventMessage evt = this.serializer.Deserialize<EventMessage>(message);
            // The raw bytes are decoded as UTF-8 into JsonMessage only when deserialization
            // produced an object. A null result is returned as is.
            if (evt != null)
                evt.JsonMessage = Encoding.UTF8.GetString(message);

            return evt;
        }
            
        /// <summary>
        /// A null message, or one whose JsonMessage was never set, is rejected.
        /// </summary>
        protected override bool IsValid(EventMessage message)
            => message != null && message.JsonMessage != null;
        

    }
}
