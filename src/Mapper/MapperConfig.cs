/*
 * Registers AutoMapper maps that turn an incoming EventMessage into an EventInstance, then project
 * that EventInstance into a LogErrorMessage, an Omnia V4 Event or an EventDenm. The first map
 * fills the EventInstance from the message. It stores the message's category, sub-category and
 * severity in the Elastic* fields and sets every other type, subtype, severity and quality field
 * to -1. Properties of the message's data object become key/value EventParameters. Later maps turn
 * those parameters into JSON text for the log message and into text notes for the Omnia event. The
 * injected config supplies the source delegate and the DENM validity duration, and the serializer
 * produces the parameter JSON.
 */
using AutoMapper;
using OmniaServer.DataLayer.V3.Events;
using OmniaServer.DataLayer.V4.Events;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Event = OmniaServer.DataLayer.V4.Events.Event;
using Status = OmniaServer.DataLayer.V4.Events.Status;
using Location = OmniaServer.DataLayer.V3.Events.Location;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Mapper
{
	public class MapperConfig : MapperConfigBase
	{
		private readonly IElasticConfig config;
		private readonly IJsonSerializer jsonSerializer;

		public MapperConfig(IElasticConfig config, IJsonSerializer jsonSerializer)
		{
			// Both dependencies are checked here because the mapping lambdas read them later, each
			// time a map runs, not only when the maps are registered.
			this.config = config ?? throw new ArgumentNullException(nameof(config));
			this.jsonSerializer = jsonSerializer ?? throw new ArgumentNullException(nameof(jsonSerializer));
		}

		protected override void OnRegisterMappings()
		{
			// Description and EventTitle both come from the message description; a blank one gives
			// an empty Description and the title "ElasticEvent". X and Y are the first and second
			// entries of location.coordinates.
			CreateMap<EventMessage, EventInstance>()
				.ForMember(m => m.EventInstanceID, opt => opt.MapFrom(src => src.id))
				.ForMember(m => m.Description, opt => opt.MapFrom(src => string.IsNullOrWhiteSpace(src.description) ? string.Empty : src.description))
				.ForMember(m => m.EventTitle, opt => opt.MapFrom(src => string.IsNullOrWhiteSpace(src.description) ? "ElasticEvent" : src.description))
				.ForMember(m => m.ElasticType, opt => opt.MapFrom(src => src.category))
				.ForMember(m => m.EventType, opt => opt.MapFrom(src => -1))
				.ForMember(m => m.ElasticSubType, opt => opt.MapFrom(src => src.subCategory))
				.ForMember(m => m.EventSubType, opt => opt.MapFrom(src => -1))
				.ForMember(m => m.DenmEventType, opt => opt.MapFrom(src => -1))
				.ForMember(m => m.DenmEventSubType, opt => opt.MapFrom(src => -1))
				.ForMember(m => m.DenmInformationQuality, opt => opt.MapFrom(src => -1))
				.ForMember(m => m.X, opt => opt.MapFrom(src => MapCoordinate(src.location, true)))
				.ForMember(m => m.Y, opt => opt.MapFrom(src => MapCoordinate(src.location, false)))
				.ForMember(m => m.StartTime, opt => opt.MapFrom(src => src.validFrom))
				.ForMember(m => m.EndTime, opt => opt.MapFrom(src => src.validTo))
				.ForMember(m => m.Source, opt => opt.MapFrom(src => string.IsNullOrWhiteSpace(src.alertSource) ? string.Empty : src.alertSource))
				.ForMember(m => m.ElasticSeverity, opt => opt.MapFrom(src => src.severity))
				.ForMember(m => m.Severity, opt => opt.MapFrom(src => -1))
				.ForMember(m => m.Parameters, opt => opt.MapFrom(src => MapParameters(src.id, src.data)))
				.ForMember(m => m.JsonMessage, opt => opt.MapFrom(src => string.IsNullOrWhiteSpace(src.JsonMessage) ? string.Empty : src.JsonMessage));


			// Self-map, so one EventInstance can be mapped onto a new or existing EventInstance
			// with the same members.
			CreateMap<EventInstance, EventInstance>();

			// Copies every member one by one, except Parameters, which the log message receives as
			// a JSON string rather than a collection.
			CreateMap<EventInstance, LogErrorMessage>()
				.ForMember(m => m.EventInstanceID, opt => opt.MapFrom(src => src.EventInstanceID))
				.ForMember(m => m.Description, opt => opt.MapFrom(src => src.Description))
				.ForMember(m => m.EventTitle, opt => opt.MapFrom(src => src.EventTitle))
				.ForMember(m => m.EventType, opt => opt.MapFrom(src => src.EventType))
				.ForMember(m => m.ElasticType, opt => opt.MapFrom(src => src.ElasticType))
				.ForMember(m => m.EventSubType, opt => opt.MapFrom(src => src.EventSubType))
				.ForMember(m => m.ElasticSubType, opt => opt.MapFrom(src => src.ElasticSubType))
				.ForMember(m => m.DenmEventType, opt => opt.MapFrom(src => src.DenmEventType))
				.ForMember(m => m.DenmEventSubType, opt => opt.MapFrom(src => src.DenmEventSubType))
				.ForMember(m => m.DenmInformationQuality, opt => opt.MapFrom(src => src.DenmInformationQuality))
				.ForMember(m => m.X, opt => opt.MapFrom(src => src.X))
				.ForMember(m => m.Y, opt => opt.MapFrom(src => src.Y))
				.ForMember(m => m.StartTime, opt => opt.MapFrom(src => src.StartTime))
				.ForMember(m => m.EndTime, opt => opt.MapFrom(src => src.EndTime))
				.ForMember(m => m.Source, opt => opt.MapFrom(src => src.Source))
				.ForMember(m => m.Severity, opt => opt.MapFrom(src => src.Severity))
				.ForMember(m => m.ElasticSeverity, opt => opt.MapFrom(src => src.ElasticSeverity))
				.ForMember(m => m.Status, opt => opt.MapFrom(src => src.Status))
				.ForMember(m => m.SentToOmnia, opt => opt.MapFrom(src => src.SentToOmnia))
				.ForMember(m => m.SentToDenm, opt => opt.MapFrom(src => src.SentToDenm))
				.ForMember(m => m.Parameters, opt => opt.MapFrom(src => MapParametersToJson(src.Parameters)))
				.ForMember(m => m.JsonMessage, opt => opt.MapFrom(src => src.JsonMessage));

			// The Omnia event takes its Description from EventTitle, not Description. Parameters
			// is always an empty list; the parameter content reaches Omnia only through Notes.
			// Published is always true.
			CreateMap<EventInstance, Event>()
				.ForMember(m => m.Description, opt => opt.MapFrom(src => src.EventTitle))
				.ForMember(m => m.Category, opt => opt.MapFrom(src => MapCategory(src.EventType, src.EventSubType)))
				.ForMember(m => m.Classification, opt => opt.MapFrom(src => MapClassification(src.Severity)))
				.ForMember(m => m.StartTime, opt => opt.MapFrom(src => MapStartTime(src.StartTime)))
				.ForMember(m => m.EndTime, opt => opt.MapFrom(src => MapEndTime(src.EndTime)))
				.ForMember(m => m.UpdateTime, opt => opt.MapFrom(src => MapUpdateTime(src.UpdateTime)))
				.ForMember(m => m.Status, opt => opt.MapFrom(src => MapStatus(src.Status)))
				.ForMember(m => m.Source, opt => opt.MapFrom(src => MapSource(src.Source)))
				.ForMember(m => m.Published, opt => opt.MapFrom(src => true))
				.ForMember(m => m.Location, opt => opt.MapFrom(src => MapLocation(src.X, src.Y)))
				.ForMember(m => m.Notes, opt => opt.MapFrom(src => MapNotes(src.Parameters, src.EventInstanceID)))
				.ForMember(m => m.Parameters, opt => { opt.MapFrom(src => new List<Parameter>()); });

			CreateMap<EventInstance, EventDenm>()
				.ForMember(m => m.EventId, opt => opt.MapFrom(src => src.EventInstanceID))
				.ForMember(m => m.StartEventTime, opt => opt.MapFrom(src => src.StartTime))
				.ForMember(m => m.EndEventTime, opt => opt.MapFrom(src => src.EndTime))
				.ForMember(m => m.EventPosition, opt => opt.MapFrom(src => MapEventPosition(src.X, src.Y)))
				.ForMember(m => m.EventType, opt => opt.MapFrom(src => src.DenmEventType))
				.ForMember(m => m.EventSubType, opt => opt.MapFrom(src => src.DenmEventSubType))
				.ForMember(m => m.InformationQuality, opt => opt.MapFrom(src => src.DenmInformationQuality))
				.ForMember(m => m.ValidityDuration, opt => opt.MapFrom(src => config.DenmConfig.ValidityDuration <= 0 ? 600 : config.DenmConfig.ValidityDuration));
		}

		/// <summary>
		/// Reads every public property of the data object's runtime type by reflection and keeps
		/// each one whose ToString value is not blank, using the property name as Key. A null data
		/// object gives an empty list. On an exception, the parameters added before it are still
		/// returned and the error is only logged at debug level.
		/// </summary>
		private ICollection<EventParameter> MapParameters(string eventInstanceID, Models.Data data)
		{
			var eventParameters = new List<EventParameter>();

			if (data is null)
				return eventParameters;

			try
			{
				var properties = data.GetType().GetProperties();

				foreach (var prop in properties)
				{
					var value = prop.GetValue(data)?.ToString();

					if (!string.IsNullOrWhiteSpace(value))
						eventParameters.Add(new EventParameter() { EventInstanceID = eventInstanceID, Key = prop.Name, Value = value });
				}
			}
			catch (Exception e)
			{
				Logger.Debug("Error on mapping event parameters", e);
			}

			return eventParameters;
		}

		private double? MapCoordinate(Models.Location location, bool isX)
		{
			// Fewer than two coordinates gives null for both axes, and entries after the second
			// are ignored. For example, [12.5, 45.1] gives X 12.5 and Y 45.1.
			if (location is null || location.coordinates is null || location.coordinates.Count < 2)
				return null;

			return isX ? location.coordinates[0] : location.coordinates[1];
		}

		private Category MapCategory(int type, int subType)
		{
			return new Category() { Type = new OmniaServer.DataLayer.V3.Events.Type() { Id = type }, Subtype = new Subtype() { Id = subType } };
		}

		private Classification MapClassification(int severity)
		{
			return new Classification { Id = severity.ToString() };
		}

		/// <summary>
		/// Any exception from parsing the text yields an empty (null) start time instead of failing
		/// the whole map. MapEndTime handles the end time the same way.
		/// </summary>
		private StartTime MapStartTime(string startTime)
		{
			DateTime? value;
			try
			{
				value = startTime.FromString();
			}
			catch
			{
				value = null;
			}

			return new StartTime { Value = value };
		}

		private EndTime MapEndTime(string endTime)
		{
			DateTime? value;
			try
			{
				value = endTime.FromString();
			}
			catch
			{
				value = null;
			}

			return new EndTime { Value = value };
		}

		/// <summary>
		/// Unlike the start and end times, a failed parse falls back to the current Clock time, so
		/// UpdateTime always has a value.
		/// </summary>
		private UpdateTime MapUpdateTime(string updateTime)
		{
			DateTime value;
			try
			{
				value = updateTime.FromString();
			}
			catch
			{
				value = Clock.Now;
			}

			return new UpdateTime { Value = value };
		}

		/// <summary>
		/// The status character is upper-cased as a one-character string, so 'a' becomes "A".
		/// </summary>
		private Status MapStatus(char status)
		{
			return new Status { Id = status.ToString().ToUpper() };
		}

		private Source MapSource(string source)
		{
			// Processor is the event's own source text, and Delegate is the source configured for
			// this adapter.
			return new Source() { Processor = source, Delegate = config.Source };
		}

		private Location MapLocation(double? x, double? y)
		{
			return new Location() { type = "2", geometry = MapGeometry(x, y) };
		}

		/// <summary>
		/// Adds only the axes that have a value, so the list can hold 0, 1 or 2 entries. When only
		/// y is present, it becomes the first entry. The double-to-float cast can drop precision.
		/// </summary>
		private Geometry MapGeometry(double? x, double? y)
		{
			var coordinates = new List<float>();
			try
			{
				if (x.HasValue)
					coordinates.Add((float)x.Value);

				if (y.HasValue)
					coordinates.Add((float)y.Value);
			}
			catch (Exception ex)
			{
				Logger.Trace(ex.Message);
			}

			return new Geometry() { coordinates = coordinates };
		}

		private List<string> MapNotes(ICollection<EventParameter> eventParameters, string eventInstanceID)
		{
			// The first note is always "ID: " plus the event id, even when there are no
			// parameters.
			var notes = new List<string>
			{
				"ID: " + eventInstanceID
			};

			if (eventParameters is null || eventParameters.Count == 0)
				return notes;

			// Each parameter adds one "Key: Value" note in collection order; a parameter with Key
			// lane and Value 2 gives "lane: 2".
			eventParameters.ToList().ForEach(x => notes.Add(x.Key + ": " + x.Value));

			return notes;
		}

		private string MapParametersToJson(ICollection<EventParameter> parameters)
		{
			// Both a null collection and a serializer exception produce the empty JSON array text,
			// so the log message's Parameters is never null.
			if (parameters is null)
				return "[]";

			try
			{
				return jsonSerializer.Serialize(parameters);
			}
			catch (Exception ex)
			{
				Logger.Trace(ex.Message);
				return "[]";
			}
		}

		private Models.EventPosition MapEventPosition(double? x, double? y)
		{
			// Returns no position unless both axes are present.
			if (x is null || y is null)
			{
				return null;
			}

			// X becomes longitude and Y latitude, matching the order of coordinates[0] and
			// coordinates[1] in MapCoordinate.
			return new Models.EventPosition() { EventLongitude = x.Value, EventLatitude = y.Value };
		}
	}
}
