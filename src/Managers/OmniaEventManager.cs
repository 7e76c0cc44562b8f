/*
 * Delivers one event to Omnia. The Elastic category, sub-category and severity strings are turned
 * into Omnia's integer codes from the configuration, then the instance is mapped to an Omnia Event
 * and inserted through the gateway. A missing mapping, a rejected insert and an unreachable server
 * are each logged as a warning, recorded through the error-message manager and reported as an
 * unsent response rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Exceptions;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway;
using OmniaServer.DataLayer.V4.Events;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public interface IOmniaEventManager
    {
        Task<OmniaResponseOnInsert> SendEvent(EventInstance eventInstance);
    }

    public class OmniaEventManager : IOmniaEventManager
    {
        private readonly IElasticConfig config;
        private readonly IMapperResolver mapper;
        private readonly IOmniaServerGateway gateway;
        private readonly ILogErrorMessageManager logErrorMessageManager;

        public OmniaEventManager(IElasticConfig config, IMapperResolver mapper, IOmniaServerGateway gateway, ILogErrorMessageManager logErrorMessageManager)
            => (this.config, this.mapper, this.gateway, this.logErrorMessageManager) =
            (config ?? throw new ArgumentNullException(nameof(config)),
            mapper ?? throw new ArgumentNullException(nameof(mapper)),
            gateway ?? throw new ArgumentNullException(nameof(gateway)),
            logErrorMessageManager ?? throw new ArgumentNullException(nameof(logErrorMessageManager)));

        /// <summary>
        /// Maps the Elastic values to Omnia's and inserts the event through the gateway
        /// </summary>
        /// <returns>IsSent with the event code when Omnia has taken the event</returns>
        public async Task<OmniaResponseOnInsert> SendEvent(EventInstance eventInstance)
        {
            EventResponse response;
            Event evt;
            try
            {
                // Writes the codes onto the instance itself, so the Event mapping on the next line
                // can use them and they are saved when EventInstanceManager updates the instance.
                MapElasticValuesToOmniaValues(eventInstance);
                evt = mapper.Map<Event>(eventInstance);
                response = await InsertEvent(evt);
            }
            catch (MappingException ex)
            {
                await LogError(eventInstance, ex.Message);
                return new OmniaResponseOnInsert();
            }

            if (!response.IsValidEvent)
            {
                // ResponseException is set whenever IsValidEvent is false, holding either the
                // report's message or the connection error.
                await LogError(eventInstance, $"Event '{eventInstance.EventInstanceID}' not sent to Omnia. {response.ResponseException.Message}");
                return new OmniaResponseOnInsert();
            }
            Logger.Debug($"EventInstance {eventInstance.EventInstanceID} sent to Omnia. EventCode: {response.Report.EventCode}");
            // The title sent back is the Event's Description as mapped here, not a value from
            // Omnia's report.
            return new OmniaResponseOnInsert { IsSent = true, EventCode = response.Report.EventCode, EventTitle = evt.Description };
        }

        private async Task<EventResponse> InsertEvent(Event evt)
        {
            try
            {
                var report = await gateway.InsertEventAsync(evt);
                // A report with Accepted false becomes an invalid response whose exception carries
                // the report's message.
                return new EventResponse { IsValidEvent = report.Accepted, Report = report, ResponseException = report.Accepted ? null : new ResponseException(report.Message) };
            }
            catch (Exception ex)
            {
                // Any exception from the gateway becomes an invalid response, so SendEvent logs it
                // the same way as a rejection.
                return new EventResponse { ResponseException = new ResponseException("Omnia server not reachable: " + ex.Message, ex) };
            }
        }

        private void MapElasticValuesToOmniaValues(EventInstance eventInstance)
        {
            // Each lookup throws on its own. A missing EventType stops the method before
            // EventSubType and Severity are set, and any field already assigned stays changed on
            // the instance.
            eventInstance.EventType = MapValue(config.EventTypeMappings, eventInstance.ElasticType, "EventType");
            eventInstance.EventSubType = MapValue(config.EventSubTypeMappings, eventInstance.ElasticSubType, "EventSubType");
            eventInstance.Severity = MapValue(config.SeverityMappings, eventInstance.ElasticSeverity, "Severity");
        }

        private static int MapValue(List<ElasticMapper> mappings, string elasticValue, string name)
            => (mappings?.FirstOrDefault(x => x.ElasticValue == elasticValue)
                ?? throw new MappingException($"{name} '{elasticValue}' not found in Omnia {name}Mappings configuration mapping")).MappingValue;

        private async Task LogError(EventInstance eventInstance, string errorMessage)
        {
            Logger.Warn(errorMessage);
            await logErrorMessageManager.AddErrorMessage(eventInstance, errorMessage);
        }
    }
}
