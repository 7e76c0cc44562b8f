/*
 * Runs a periodic sync through the event manager on a configured timer and forwards each event the
 * manager reports as sent to the configured output topics via the DENM broker. Both the handler
 * and the timer are set up only when the service is enabled. The handler is attached before the
 * timer starts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Services
{
    public class SyncService : HostedServiceBase
    {
        private readonly IEventInstanceManager eventManager;
        private readonly IDenmEventBroker messageBroker;
        private readonly ISyncServiceConfig config;

        public SyncService(IEventInstanceManager eventManager, IDenmEventBroker messageBroker, ISyncServiceConfig config)
            => (this.eventManager, this.messageBroker, this.config) = 
            (eventManager ?? throw new ArgumentNullException(nameof(eventManager)),
            messageBroker ?? throw new ArgumentNullException(nameof(messageBroker)),
            config ?? throw new ArgumentNullException(nameof(config)));

        protected override Task ExecuteAsync(CancellationToken cancellationToken) {
            if (!config.Enabled) {
                Logger.Info("SyncService is not enable");
                return Task.CompletedTask;
            }

            // Subscribing before StartTimer puts the handler in place before the first tick runs
            // SyncEvents.
            eventManager.EventSent += EventSentHandler;
            StartTimer(config.Timer);
            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state) {
            Logger.Info("START SyncService");
            // Blocks the tick until the sync finishes, so START and END enclose the whole run.
            eventManager.SyncEvents().Wait();
            Logger.Info("END SyncService");
        }

        /// <summary>
        /// Sends e.Message, the EventInstance that EventInstanceEventArgs sets equal to Value.
        /// </summary>
        private void EventSentHandler(object sender, EventInstanceEventArgs e) {
            try {
                this.messageBroker.Send(config.EventOutputTopics, e.Message);
            }
            catch(Exception ex) {
                Logger.Warn("Error on send Denm evetn", ex);
            }
        }
    }
}
