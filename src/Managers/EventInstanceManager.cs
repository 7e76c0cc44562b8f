/*
 * Drives each event from receipt to delivery. An incoming message is mapped to an EventInstance,
 * added or merged into the stored copy, then offered to Omnia and then to DENM. Flags on the
 * instance record which targets have taken it, so SyncEvents can later resend only active events
 * that still lack a target. A successful DENM send raises EventSent, while a DENM mapping failure
 * is logged and recorded as an error message instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Exceptions;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public interface IEventInstanceManager
    {
        event EventHandler<EventInstanceEventArgs> EventSent;
        Task ReceiveEvent(EventMessage message);
        Task SyncEvents();
    }

    public class EventInstanceManager : IEventInstanceManager
    {
        private readonly IRepository<EventInstance> eventRepository;
        private readonly IRepository<EventParameter> parameterRepository;
        private readonly IMapperResolver mapper;
        private readonly IOmniaEventManager omniaEventManager;
        private readonly IDenmEventManager denmEventManager;
        private readonly ILogErrorMessageManager logErrorMessageManager;

        /// <summary>
        /// Raised with each event that DENM has just taken
        /// </summary>
        public event EventHandler<EventInstanceEventArgs> EventSent;

        public EventInstanceManager(IRepository<EventInstance> eventRepository, IRepository<EventParameter> parameterRepository, IMapperResolver mapper,
            IOmniaEventManager omniaEventManager, IDenmEventManager denmEventManager, ILogErrorMessageManager logErrorMessageManager)
            => (this.eventRepository, this.parameterRepository, this.mapper, this.omniaEventManager, this.denmEventManager, this.logErrorMessageManager) =
            (eventRepository ?? throw new ArgumentNullException(nameof(eventRepository)),
            parameterRepository ?? throw new ArgumentNullException(nameof(parameterRepository)),
            mapper ?? throw new ArgumentNullException(nameof(mapper)),
            omniaEventManager ?? throw new ArgumentNullException(nameof(omniaEventManager)),
            denmEventManager ?? throw new ArgumentNullException(nameof(denmEventManager)),
            logErrorMessageManager ?? throw new ArgumentNullException(nameof(logErrorMessageManager)));

        /// <summary>
        /// Stores the event (an id already stored is updated with the new values) and sends it
        /// </summary>
        public async Task ReceiveEvent(EventMessage message)
        {
            var eventInstance = mapper.Map<EventInstance>(message);
            // Get opens its own context, so stored is a detached copy that UpdateEvent can
            // overwrite and save.
            var stored = eventRepository.Get(new object[] { eventInstance.EventInstanceID });

            if (stored == null)
                await eventRepository.AddAsync(eventInstance);
            else
                eventInstance = await UpdateEvent(stored, eventInstance);

            await SendEvent(eventInstance);
        }

        /// <summary>
        /// Sends again each active event not yet sent to Omnia or to DENM
        /// </summary>
        public async Task SyncEvents()
        {
            // Events already taken by both targets, and those with any other status, are skipped.
            // Each one is sent only after the previous send has finished.
            foreach (var eventInstance in eventRepository.GetAll().Where(e => e.Status == 'A' && (!e.SentToOmnia || !e.SentToDenm)))
                await SendEvent(eventInstance);
        }

        private async Task<EventInstance> UpdateEvent(EventInstance stored, EventInstance received)
        {
            // The parameters are replaced apart: an update of the event would not add new ones.
            var parameters = received.Parameters;
            received.Parameters = new List<EventParameter>();
            // Copies the received values onto the stored instance, whose key matches because Get
            // found it by that id.
            mapper.Map(received, stored);
            await eventRepository.UpdateAsync(stored);

            // Deletes every stored parameter of this event, then adds the received ones. A
            // parameter left out of the new message is therefore removed, not kept.
            await parameterRepository.DeleteAsync(parameterRepository.GetAll().Where(p => p.EventInstanceID == stored.EventInstanceID));
            await parameterRepository.AddRangeAsync(parameters);
            // Lets the caller see the event with its new parameters.
            stored.Parameters = parameters;
            return stored;
        }

        private async Task SendEvent(EventInstance eventInstance)
        {
            // Skipped once Omnia has taken the event, so a resend never inserts it there twice.
            // After a failure the flag stays false, and SyncEvents tries again.
            if (!eventInstance.SentToOmnia)
            {
                var response = await omniaEventManager.SendEvent(eventInstance);
                if (response.IsSent)
                    (eventInstance.SentToOmnia, eventInstance.EventCode, eventInstance.EventTitle) = (true, response.EventCode, response.EventTitle);
            }

            // Short-circuit: DENM is tried only when it has not yet taken the event. sentToDenm is
            // true only for a send made in this call, and that alone decides whether EventSent
            // fires.
            bool sentToDenm = !eventInstance.SentToDenm && await SendEventToDenm(eventInstance);
            // |= never clears a flag set earlier.
            eventInstance.SentToDenm |= sentToDenm;
            // Saved whatever the outcome. This also stores the Omnia codes that
            // MapElasticValuesToOmniaValues wrote onto the instance.
            await eventRepository.UpdateAsync(eventInstance);

            if (sentToDenm)
                EventSent?.Invoke(this, new EventInstanceEventArgs(eventInstance));
        }

        private async Task<bool> SendEventToDenm(EventInstance eventInstance)
        {
            try
            {
                // Only MappingException is caught here. Any other exception from mapping or
                // sending goes up to the caller before the instance is saved.
                denmEventManager.MapElasticValuesToDenmValues(eventInstance);
            }
            catch (MappingException ex)
            {
                Logger.Warn(ex.Message);
                await logErrorMessageManager.AddErrorMessage(eventInstance, ex.Message);
                // False leaves SentToDenm unset, so SyncEvents offers the event to DENM again
                // later.
                return false;
            }
            return await denmEventManager.SendEvent(eventInstance);
        }
    }
}
