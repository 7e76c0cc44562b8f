/*
 * Event args that carry an EventInstance.
 */
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub
{
    public class DenmEventEventArgs : MessageBaseEventArgs<EventInstance>
    {
        /// <summary>
        /// Stores the instance only in Value. This constructor does not assign the base Message.
        /// </summary>
        public DenmEventEventArgs(EventInstance value)
            => Value = value;

        public EventInstance Value { get; }
    }
}
