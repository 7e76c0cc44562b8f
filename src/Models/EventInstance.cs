/*
 * Defines the persisted event record built from incoming messages and the event-args type that
 * carries one such record through pub/sub. The record keeps both the incoming category and
 * severity strings and their numeric forms, plus DENM cause codes, delivery flags and the raw
 * JSON.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    public class EventInstance: IPersistenceEntity
    {
        /// <summary>
        /// New instances start with status 'A' unless it is set explicitly.
        /// </summary>
        public char Status { get; set; } = 'A';
        public string EventInstanceID { get; set; }
        public string EventCode { get; set; }
        public string EventTitle { get; set; }
        public string Description { get; set; }
        public bool SentToOmnia { get; set; }
        public bool SentToDenm { get; set; }
        public int EventType { get; set; }
        public string ElasticType { get; set; }
        public int EventSubType { get; set; }
        public string ElasticSubType { get; set; }
        public int DenmEventType { get; set; }
        public int DenmEventSubType { get; set; }
        public int DenmInformationQuality { get; set; }
        public double? X { get; set; }
        public double? Y { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string UpdateTime { get; set; }
        public int Severity { get; set; }
        public string ElasticSeverity { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// DenmEventBroker rejects an instance whose JsonMessage is null, so this must be filled
        /// before the instance is sent.
        /// </summary>
        public string JsonMessage { get; set; }
        public ICollection<EventParameter> Parameters { get; set; }
    }

    public class EventInstanceEventArgs : Libs.PubSub.MessageBaseEventArgs<EventInstance>
    {
        /// <summary>
        /// Assigns the same instance to both Value and the base Message. SyncService forwards
        /// e.Message, so both point to one object.
        /// </summary>
        public EventInstanceEventArgs(EventInstance value)
           => Value = Message = value;

        public EventInstance Value { get; }
    }

}
