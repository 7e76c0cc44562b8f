/*
 * Names the two publish-subscribe brokers: one for Elastic event messages and one for event
 * instances.
 */
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub
{
    public interface IElasticEventBroker : IPubSubBroker<EventMessage, EventMessageEventArgs> { }

    public interface IDenmEventBroker : IPubSubBroker<EventInstance, EventInstanceEventArgs> { }
}
