/*
 * Publishes and receives EventInstance records over MQTT as JSON bytes. The factory builds it from
 * the DENM MQTT client config.
 */
using System;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Messaging.Mqtt;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub
{
    public sealed class DenmEventBroker : PubSubBrokerBase<EventInstance, EventInstanceEventArgs>, IDenmEventBroker
    {
        private readonly IJsonSerializer serializer;

        public DenmEventBroker(IMqttClient client, Libs.PubSub.Config.IPubSubConfig config, IJsonSerializer serializer) : base(client, config)
            => this.serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));

        protected override byte[] OnSerialize(EventInstance message)
            => this.serializer.SerializeBytes(message);
        /// <summary>
        /// Unlike ElasticEventBroker, this does not fill JsonMessage from the raw bytes, so it must
        /// already be present in the JSON.
        /// </summary>
        protected override EventInstance OnDeserialize(byte[] message)
            => this.serializer.Deserialize<EventInstance>(message);
        /// <summary>
        /// A message passes only if it exists and has a non-null JsonMessage.
        /// </summary>
        protected override bool IsValid(EventInstance message)
            => message != null && message.JsonMessage != null;
        

    }
}
