/*
 * Maps a recorded traffic event to a warning message, validates it and posts it as JSON, recording
 * every failure against the event. SendEvent is the entry point. It checks the configuration
 * first, then MapEventInstanceToEventDenm maps and validates the message, and SendEventToDenm
 * posts it and reads the reply. Each failure goes through LogError, which writes a warning and
 * stores the message with the event. The REST client is created lazily on the first send and
 * shared by later sends, and Dispose releases it.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.Rest;
using System;
using System.Net;
using System.Net.Http;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;      
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Exceptions;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    /// <summary>
    /// Its only state is the injected collaborators and the REST client, which is created once per
    /// instance and then reused.
    /// </summary>
    public class DenmEventManager : IDenmEventManager, IDisposable
    {
        /// <summary>
        /// object with application configuration
        /// </summary>
        private readonly IElasticConfig config;
        /// <summary>
        /// Object to mapping EventInstance to EventDenm
        /// </summary>
        private readonly IMapperResolver mapper;

        /// <summary>
        /// Object to manage log messages
        /// </summary>
        private readonly ILogErrorMessageManager logErrorMessageManager;

        /// <summary>
        /// Object to serialize/deserialize message
        /// </summary>
        private readonly IJsonSerializer jsonSerializer;

        /// <summary>
        /// object to DI
        /// </summary>
        private readonly IDependencyResolver resolver;

        /// <summary>
        /// Object with denm config
        /// </summary>
        private readonly IDenmRestClientConfig denmRestClientConfig;

        /// <summary>
        /// Stays null until the first send, so Dispose has nothing to release when no request was
        /// ever made.
        /// </summary>
        private IRestClient restClient;

        private IRestClient RestClient {
            // Resolves the client on first access, passing the REST client settings under the
            // parameter name "config", and caches it in the field for later calls.
            get =>
                restClient ?? (restClient =
                    resolver.Resolve<IRestClient>(new Tuple<string, object>("config", denmRestClientConfig)));
        }

        /// <summary>
        /// DenmEventManager constructor
        /// </summary>
        /// <param name="config"></param>
        /// <param name="mapper"></param>
        /// <param name="logErrorMessageManager"></param>
        /// <param name="jsonSerializer"></param>
        /// <param name="resolver"></param>
        /// <param name="denmRestClientConfig"></param>
        public DenmEventManager(IElasticConfig config, IMapperResolver mapper, ILogErrorMessageManager logErrorMessageManager, 
            IJsonSerializer jsonSerializer, IDependencyResolver resolver,
            IDenmRestClientConfig denmRestClientConfig
            )
        {
            // Every dependency is required, and a null argument fails construction at once rather
            // than at the first send.
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this.logErrorMessageManager = logErrorMessageManager ?? throw new ArgumentNullException(nameof(logErrorMessageManager));
            this.denmRestClientConfig = denmRestClientConfig ?? throw new ArgumentNullException(nameof(denmRestClientConfig));
            this.jsonSerializer = jsonSerializer ?? throw new ArgumentNullException(nameof(jsonSerializer));
            this.resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        /// <summary>
        /// Mapping from EventInstance to EventDenm and send EventDenm to denmService
        /// </summary>
        /// <param name="eventInstance"></param>
        /// <returns>true if EventDenm is sent to denmService</returns>
        public async Task<bool> SendEvent(EventInstance eventInstance)
        {
            // This check runs outside the try block, so an invalid configuration throws
            // ArgumentException to the caller and is not recorded against the event.
            CheckMappingConfigurations();

            // This stays false unless SendEventToDenm reports success, so every caught failure
            // below returns false.
            bool sentToDenm = false;
            try
            {
                // Map EventInstance to EventDenm
                var eventDenm = await MapEventInstanceToEventDenm(eventInstance);
                // A null result means mapping or validation failed and LogError has already
                // recorded it, so nothing is sent.
                if (eventDenm != null)
                    sentToDenm = await SendEventToDenm(eventInstance, eventDenm);
            }
            catch (TimeoutException tex)
            {
                // This catch must stay ahead of the general Exception catch, or TimeoutException
                // would never reach it.
                string errorMsg = "Denm Request timeout, event will send later. EventInstanceID: " + eventInstance.EventInstanceID + ". Ex: " + tex.Message;
                await LogError(eventInstance, errorMsg);
            }
            catch (Exception exc)
            {
                // Only the message differs: a cancellation wrapped as the inner exception is
                // reported as a timeout, and any other failure as an unreachable service. Both are
                // recorded through LogError.
                string errorMsg = exc.InnerException is OperationCanceledException ? "Denm Request timeout. EventInstanceID: " + eventInstance.EventInstanceID + ". Ex: " + exc.Message :
                                                                                     "Denm service not reachable, event will send later. EventInstanceID: " + eventInstance.EventInstanceID + ". Ex: " + exc.Message;
                await LogError(eventInstance, errorMsg);

            }
            return sentToDenm;
        }

        /// <summary>
        /// Checks only that the configuration exists and that both mapping lists have at least one
        /// entry. The entries themselves are not inspected here.
        /// </summary>
        private void CheckMappingConfigurations()
        {
            if (config.DenmConfig == null)
            {
                Logger.Warn("Denm configurations not valid");
                throw new ArgumentException("Denm configurations not valid");
            }
            if (config.DenmConfig.EventTypeMappings == null || config.DenmConfig.EventTypeMappings.Count == 0)
            {
                Logger.Warn("Denm EventCauseMappings configurations not valid");
                throw new ArgumentException("Denm EventCauseMappings configurations not valid");
            }
            if (config.DenmConfig.EventSubTypeMappings == null || config.DenmConfig.EventSubTypeMappings.Count == 0)
            {
                Logger.Warn("Denm EventSubCauseMappings configurations not valid");
                throw new ArgumentException("Denm EventSubCauseMappings configurations not valid");
            }
        }
        /// <summary>
        /// Throws MappingException at the first failing field, checking them in order. A
        /// ValidityDuration of 0 or -5 is rejected and 1 passes. A whitespace-only StartEventTime
        /// or EndEventTime fails like an empty one.
        /// </summary>
        private void ValidateEventDenm(EventDenm eventDenm)
        {
            if (String.IsNullOrWhiteSpace(eventDenm.EventId))
                throw new MappingException("eventDenm.EventId is null or empty");

            if (!eventDenm.EventType.HasValue)
                throw new MappingException("eventDenm.EventType is null");

            if (!eventDenm.EventSubType.HasValue)
                throw new MappingException("eventDenm.EventSubType is null");

            if (eventDenm.EventPosition == null)
                throw new MappingException("eventDenm.EventPosition is null");

            if (eventDenm.ValidityDuration <= 0)
                throw new MappingException($"eventDenm.ValidityDuration not valid: {eventDenm.ValidityDuration}");

            if (String.IsNullOrWhiteSpace(eventDenm.StartEventTime))
                throw new MappingException("eventDenm.StartEventTime is null or empty");


            if (String.IsNullOrWhiteSpace(eventDenm.EndEventTime))
                throw new MappingException("eventDenm.EndEventTime is null or empty");
        }

        /// <summary>
        /// Writes the configured values straight onto the event. InformationQuality is set first,
        /// so if a type lookup then throws, the event keeps that value while its type fields stay
        /// unchanged.
        /// </summary>
        public void MapElasticValuesToDenmValues(EventInstance eventInstance)
        {
            // A missing DenmConfig throws MappingException here, before any field of the event is
            // written.
            eventInstance.DenmInformationQuality = (config.DenmConfig ?? throw new MappingException("InformationQuality is null in Denm configuration")).InformationQuality;

            // Takes the first entry whose ElasticValue equals the event's ElasticType, so later
            // duplicates are ignored. With no match it throws, and DenmEventSubType is then left
            // unchanged.
            ElasticMapper eventTypeMapping = config.DenmConfig?.EventTypeMappings?.FirstOrDefault(x => x.ElasticValue == eventInstance.ElasticType) ?? throw new MappingException("EventType '" + eventInstance.ElasticType + "' not found in Denm EventTypeMappings configuration mapping");
            eventInstance.DenmEventType = eventTypeMapping.MappingValue;

            // Same lookup as for the type, run against the sub-type list with ElasticSubType.
            ElasticMapper eventSubTypeMapping = config.DenmConfig?.EventSubTypeMappings?.FirstOrDefault(x => x.ElasticValue == eventInstance.ElasticSubType) ?? throw new MappingException("EventSubType '" + eventInstance.ElasticSubType + "' not found in EventSubTypeMappings configuration mapping");
            eventInstance.DenmEventSubType = eventSubTypeMapping.MappingValue;
        }
        /// <summary>
        /// Mapping from EventInstance to EventDenm
        /// </summary>
        /// <param name="eventInstance"></param>
        /// <returns></returns>
        private async Task<EventDenm> MapEventInstanceToEventDenm(EventInstance eventInstance)
        {
            // Starts as null so a failed mapping falls through to the null check below.
            EventDenm eventDenm = null;
            try
            {
                // The bare catch below turns any mapping exception into a recorded error, and null
                // is then returned.
                eventDenm = mapper.Map<EventDenm>(eventInstance);
            }
            catch 
            {
                string errorMsg = "Error on mapping eventInstance '" + eventInstance.EventInstanceID + "' to EventDenm";
                await LogError(eventInstance, errorMsg);
            }

            // The eventDenm is null when we don't mapping eventInstance
            if (eventDenm == null)
                return null;

            // Only MappingException, which ValidateEventDenm throws, is caught and recorded here.
            // Any other exception rises to SendEvent's general catch.
            try
            {
                // Validate eventDenm
                ValidateEventDenm(eventDenm);
                return eventDenm;
            }
            catch (MappingException miex)
            {
                string errorMsg = "Error on mapping eventInstance '" + eventInstance.EventInstanceID + "' to eventDenm. " + miex.Message;
                await LogError(eventInstance, errorMsg);
            }

            return null;
        }
        /// <summary>
        /// Send Log Error to LC-Service
        /// </summary>
        /// <param name="eventInstance"></param>
        /// <param name="errorMessage"></param>
        private async Task LogError(EventInstance eventInstance, string errorMessage)
        {
            // If AddErrorMessage throws while SendEvent is in its catch blocks, the exception
            // escapes SendEvent to its caller.
            Logger.Warn(errorMessage);
            await logErrorMessageManager.AddErrorMessage(eventInstance, errorMessage);
        }
        /// <summary>
        /// Send Denm event to DenmService
        /// </summary>
        /// <param name="eventInstance"></param>
        /// <param name="eventDenm"></param>
        /// <returns></returns>
        private async Task<bool> SendEventToDenm(EventInstance eventInstance, EventDenm eventDenm)
        {
            bool result = false;
            Logger.Info("Send event to Denm. EventCode: " + eventDenm.EventId);

            // A new request is built for each event, while the client is shared across events.
            IRestRequest request = RestClient.CreateRequest();
            request.AddHeaderAccept("application/json");
            request.Method = HttpMethod.Post;
            request.AddStringContent(jsonSerializer.Serialize(eventDenm), "application/json");
            
            // The call is synchronous and blocks until the service answers. Timeouts and transport
            // errors it throws reach SendEvent's catch blocks.
            IRestResponse response = RestClient.SendRequest(request);

            switch (response.StatusCode)
            {
                // OK,Created,NotModified
                case HttpStatusCode x when (x == HttpStatusCode.OK || x == HttpStatusCode.Created || x== HttpStatusCode.NotModified):
                    result = true;
                    Logger.Debug($"EventInstance {eventInstance} sent to denm");
                    break;

                default:
                    Logger.Debug($"EventInstance {eventInstance} not sent to denm");
                    try
                    {
                        // Any other status is read as a DenmResponse body so that the service's
                        // own status decides the result.
                        var responseString = response.Content.ReadAsString();
                        DenmResponse denmResponse = jsonSerializer.Deserialize<DenmResponse>(responseString);

                        // Accepted, BadRequest and EncodeError return true, so the caller treats
                        // the event as sent. Timeout and every other status return false. For
                        // example, an HTTP 400 whose body carries BadRequest yields true.
                        result = denmResponse.Statustype switch
                        {
                            Statustype.Accepted => true,
                            Statustype.BadRequest => true,
                            Statustype.EncodeError => true,
                            // manage retry policy for timeout
                            Statustype.Timeout => false,
                            _ => false,// Statustype != (Accepted || BadRequest || EncodeError || Timeout). Manage retry policy
                        };

                        // The error is recorded even when the result above is true.
                        string errorMsg = $"Send Denm - Error with code {response.StatusCode}. Msg: {denmResponse.Message}";
                        await LogError(eventInstance, errorMsg);
                    }
                    catch(Exception ex)
                    {
                        // An unreadable or undeserializable body, or a null response, is recorded
                        // too, and result stays false. If LogError throws instead, it is tried once
                        // more here, and its exception reaches SendEvent's catch blocks.
                        Logger.Debug("Error on Send Event To Denm", ex);
                        await LogError(eventInstance, $"Send Denm - Error with code {response.StatusCode}. Msg: {ex.Message}");
                    }

                    break;
            }
            return result;
        }

        ~DenmEventManager()
        {
            // Passes false because it runs on the finalizer path.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running after an explicit Dispose, so this path and the
            // finalizer path do not both run.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Releases the client only when one was created, and does so whatever the value of
            // disposing.
            restClient?.Dispose();
        }
    }
}
