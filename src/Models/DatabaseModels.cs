/*
 * Plain data holders with no behavior: key-value parameters linked to an event instance, the
 * validation result for an event, a flat log row recording an event together with its error, and a
 * per-event send outcome for Omnia. Two classes implement the persistence entity interface, and
 * only the log row declares its own key.
 */
using OmniaServer.DataLayer.V4.Events;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Exceptions;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    public class EventParameter : IPersistenceEntity
    {
        public string Key { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// EventInstanceID holds the owning instance's identifier while EventInstance can hold the
        /// instance itself, and nothing here keeps the two in step.
        /// </summary>
        public string EventInstanceID { get; set; }

        public EventInstance EventInstance { get; set; }
    }

    public class EventResponse
    {
        public bool IsValidEvent { get; set; }
        /// <summary>
        /// Nothing here ties whether Report or ResponseException is set to the value of
        /// IsValidEvent.
        /// </summary>
        public EvtRequestReport Report { get; set; }
        public ResponseException ResponseException { get; set; }
    }

    public class LogErrorMessage : IPersistenceEntity
    {
        /// <summary>
        /// Identity generation means the database assigns Id on insert, so a new row leaves it at
        /// zero until saved.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        /// <summary>
        /// Timestamps here and below are strings, so their format is whatever the writer supplies.
        /// </summary>
        public string LogTimeUTC { get; set; }
        public string ErrorMessage { get; set; }
        public string EventInstanceID { get; set; }
        public string EventCode { get; set; }
        public string EventTitle { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// SentToOmnia and SentToDenm record separately whether each target received the event.
        /// </summary>
        public bool SentToOmnia { get; set; }
        public bool SentToDenm { get; set; }
        public int EventType { get; set; }
        public string ElasticType { get; set; }
        public int EventSubType { get; set; }
        public string ElasticSubType { get; set; }
        public int DenmEventType { get; set; }
        public int DenmEventSubType { get; set; }
        public int DenmInformationQuality { get; set; }
        /// <summary>
        /// X and Y are nullable so a log row can be stored without a position.
        /// </summary>
        public double? X { get; set; }
        public double? Y { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string UpdateTime { get; set; }
        public int Severity { get; set; }
        public string ElasticSeverity { get; set; }
        public char Status { get; set; }
        public string Source { get; set; }
        public string Parameters { get; set; }
        public string JsonMessage { get; set; }
    }

    public class OmniaResponseOnInsert
    {
        public string EventCode { get; set; }
        public string EventTitle { get; set; }
        public bool IsSent { get; set; }
    }
}
