// Stand-in for the Omnia traffic server, its data layer and its gateway library (not served). The
// gateway plays the server in-process: it checks each Event it is given, keeps an accepted one under
// a new event code, logs it, and reports accepted with the code, or refused with the reason.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using OmniaServer.DataLayer.V3.Events;
using Event = OmniaServer.DataLayer.V4.Events.Event;
using EvtRequestReport = OmniaServer.DataLayer.V4.Events.EvtRequestReport;

namespace OmniaServer.DataLayer.V3.Events
{
    public class Type { public int Id { get; set; } }

    public class Location
    {
        public string type { get; set; }
        public Geometry geometry { get; set; }
    }

    public class Geometry { public List<float> coordinates { get; set; } }
}

namespace OmniaServer.DataLayer.V4.Events
{
    public class Event
    {
        public string Description { get; set; }
        public Category Category { get; set; }
        public Classification Classification { get; set; }
        public StartTime StartTime { get; set; }
        public EndTime EndTime { get; set; }
        public UpdateTime UpdateTime { get; set; }
        public Status Status { get; set; }
        public Source Source { get; set; }
        public bool Published { get; set; }
        public Location Location { get; set; }
        public List<string> Notes { get; set; }
        public List<Parameter> Parameters { get; set; }
    }

    public class Category
    {
        public V3.Events.Type Type { get; set; }
        public Subtype Subtype { get; set; }
    }

    public class Subtype { public int Id { get; set; } }
    public class Classification { public string Id { get; set; } }
    public class StartTime { public DateTime? Value { get; set; } }
    public class EndTime { public DateTime? Value { get; set; } }
    public class UpdateTime { public DateTime Value { get; set; } }
    public class Status { public string Id { get; set; } }
    public class Parameter { }

    public class Source
    {
        public string Processor { get; set; }
        public string Delegate { get; set; }
    }

    public class EvtRequestReport
    {
        public bool Accepted { get; set; }
        public string EventCode { get; set; }
        public string Message { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Omnia.OmniaServerGateway
{
    public interface IOmniaServerGateway
    {
        Task<EvtRequestReport> InsertEventAsync(Event evt);
    }

    public sealed class OmniaServerGateway : IOmniaServerGateway
    {
        private readonly ConcurrentDictionary<string, Event> events = new ConcurrentDictionary<string, Event>();

        public Task<EvtRequestReport> InsertEventAsync(Event evt)
        {
            var reason = Check(evt);
            if (reason != null)
            {
                Logger.Warn($"Omnia gateway refused the event: {reason}");
                return Task.FromResult(new EvtRequestReport { Accepted = false, Message = reason });
            }
            var code = Guid.NewGuid().ToString("N");
            events[code] = evt;
            Logger.Info($"Omnia gateway kept event {code}: category {evt.Category.Type.Id}/{evt.Category.Subtype.Id}, classification {evt.Classification?.Id}, location {string.Join(" ", evt.Location.geometry.coordinates)}");
            return Task.FromResult(new EvtRequestReport { Accepted = true, EventCode = code });
        }

        private static string Check(Event evt)
        {
            if (evt?.Category?.Type == null || evt.Category.Type.Id < 0 || evt.Category.Subtype == null || evt.Category.Subtype.Id < 0)
                return "Category type and subtype must be 0 or more";
            if (evt.Location?.geometry?.coordinates == null || evt.Location.geometry.coordinates.Count != 2)
                return "Location must have two coordinates";
            if (evt.StartTime?.Value == null)
                return "StartTime is missing";
            return null;
        }
    }

    public static class OmniaServerGatewayExtensions
    {
        public static void UseOmniaServerGateway(this IDependencyFactory factory)
            => factory.RegisterTypeAsSingleton<IOmniaServerGateway, OmniaServerGateway>();
    }
}
