/*
 * Event args that carry a received EventMessage together with its topic.
 */
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub
{
    public class EventMessageEventArgs: MessageBaseEventArgs<EventMessage> {
        public EventMessageEventArgs() : base() { }

        public EventMessageEventArgs(string topic, EventMessage message) : base(topic, message) { }
    }
}
