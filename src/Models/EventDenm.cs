/*
 * Shapes an event for DENM output: identity, times, position, relevance, cause codes, history and
 * traces. Most numeric fields are nullable so they can be left unset. Speed and heading are
 * guarded by setters that only accept values in a fixed range.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    public class EventDenm
    {
        public string EventId { get; set; }
        public string EndEventTime { get; set; }
        public string StartEventTime { get; set; }

        public EventPosition EventPosition { get; set; }

        public int? RelevanceDistance { get; set; }
        public int? RelevanceTrafficDirection { get; set; }

        /// <summary>
        /// Not nullable, unlike the neighbouring fields, so it always carries a number and defaults
        /// to 0.
        /// </summary>
        public int ValidityDuration { get; set; }
        public CauseCodeType? EventType { get; set; }
        public int? EventSubType { get; set; }
        public int? InformationQuality { get; set; }
        public CauseCodeType? LinkedEventType { get; set; }
        public int? LinkedEventSubType { get; set; }

        public List<EventHistory> EventHistory { get; set; }

        /// <summary>
        /// Defaults to 16383, one above the highest accepted value, and stays there until a valid
        /// speed is set.
        /// </summary>
        private int? speed = 16383;
        public int? EventSpeed {
            get => speed;
            // Values outside 0..16382 are ignored and the old value is kept. For example, setting
            // 20000 after 500 leaves 500. Setting null is also ignored, so the property cannot be
            // cleared back to null.
            set {
                if (value.HasValue && value.Value >= 0 && value.Value <= 16382)
                    speed = value.Value;
            }
        }

        /// <summary>
        /// Defaults to 3601, one above the highest accepted value of 3600.
        /// </summary>
        private int? heading = 3601;
        public int? EventPositionHeading {
            get => heading;
            // Only 0..3600 is stored. Null or out-of-range values, such as -1 or 3601, leave the
            // current heading unchanged.
            set {
                if (value.HasValue && value.Value >= 0 && value.Value <= 3600)
                    heading = value.Value;
            }
        }
        public List<EventTrace> EventTraces { get; set; }
        public HeadingConfidenceType? HeadingConfidence { get; set; }
        public RoadType? RoadType { get; set; }
    }

    /// <summary>
    /// One recorded point. It is used both for EventDenm.EventHistory and for each trace path in
    /// EventTrace.
    /// </summary>
    public class EventHistory
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }
        public System.DateTime? Time { get; set; }
        public int InformationQuality { get; set; }
    }

    public class EventPosition
    {
        public double EventLatitude { get; set; }
        public double EventLongitude { get; set; }
        public EventPositionConfidence EventPositionConfidence { get; set; }
        public double? AltitudeValue { get; set; }
        public double? AltitudeConfidence { get; set; }
    }

    public class EventPositionConfidence
    {
        public double SemiMajorConfidence { get; set; }
        public double SemiMinorConfidence { get; set; }
        public double SemiMajorOrientation { get; set; }
    }

    public class EventTrace
    {
        public List<EventHistory> EventPathHistory { get; set; }
    }
}
