/*
 * Subscribes to the configured input topics and handles each received event message. It validates
 * the required fields first, then hands the message to the event manager. Invalid messages, and
 * any failure while handling them, are logged and stored as error records through the
 * error-message manager. The handler is attached only when the service is enabled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Exceptions;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Services
{
    public class MessageService : HostedServiceBase
    {
        private readonly IElasticEventBroker elasticBroker;
        private readonly IMessageServiceConfig config;
        private readonly IJsonSerializer jsonSerializer;
        private readonly IEventInstanceManager eventManager;
        private readonly ILogErrorMessageManager logErrorMessageManager;

        public MessageService(IElasticEventBroker elasticBroker, IJsonSerializer jsonSerializer, IEventInstanceManager eventManager, ILogErrorMessageManager logErrorMessageManager, IMessageServiceConfig config)
            => (this.elasticBroker, this.jsonSerializer, this.eventManager, this.logErrorMessageManager, this.config) =
            (elasticBroker ?? throw new ArgumentNullException(nameof(elasticBroker)),
            jsonSerializer ?? throw new ArgumentNullException(nameof(jsonSerializer)),
            eventManager ?? throw new ArgumentNullException(nameof(eventManager)),
            logErrorMessageManager ?? throw new ArgumentNullException(nameof(logErrorMessageManager)),
            config ?? throw new ArgumentNullException(nameof(config)));

        protected override Task ExecuteAsync(CancellationToken cancellationToken) {
            if (!config.Enabled) {
                Logger.Info("MessageService is not enable");
                return Task.CompletedTask;
            }

            // The handler is attached before Subscribe, so messages arriving as soon as the
            // subscription is active are already handled.
            elasticBroker.MessageReceived += MessageReceived;
            elasticBroker.Subscribe(config.ReceiveMessageTopics);
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Async void because it is an event handler, so the outer catch is where failures end up.
        /// </summary>
        public async void MessageReceived(object sender, EventMessageEventArgs e) {
            try {
                // Validation failures get a specific reason saved and stop processing.
                try {
                    ValidateEventMessage(e.Message);
                }
                catch (MappingException ex) {
                    Logger.Warn($"{ex.Message}. Message: {e.Message.JsonMessage}");
                    await logErrorMessageManager.AddErrorMessage(e.Message.JsonMessage, ex.Message);
                    return;
                }

                Logger.Debug($"Receive event. Id: {e.Message.id}");
                await eventManager.ReceiveEvent(e.Message);
            }
            catch {
                Logger.Warn($"Unable to manage message. Message: {e.Message.JsonMessage}");
                await logErrorMessageManager.AddErrorMessage(e.Message.JsonMessage, "Unable to manage message");
            }
        }

        /// <summary>
        /// Checks fields in a fixed order and reports only the first problem found. The null check
        /// comes first so the later checks can read the message's fields.
        /// </summary>
        private void ValidateEventMessage(EventMessage message) {
            if(message == null)
                throw new MappingException("Unable to deserialize message");
            // Whitespace-only strings such as " " count as missing.
            if (String.IsNullOrWhiteSpace(message.id))
                throw new MappingException("Message ID is null or empty");
            if (String.IsNullOrWhiteSpace(message.validFrom))
                throw new MappingException("ValidFrom is null or empty");
            if (String.IsNullOrWhiteSpace(message.validTo))
                throw new MappingException("ValidTo is null or empty");
            if (String.IsNullOrWhiteSpace(message.category))
                throw new MappingException("Category is null or empty");
            if (String.IsNullOrWhiteSpace(message.subCategory))
                throw new MappingException("SubCategory is null or empty");
            if (String.IsNullOrWhiteSpace(message.severity))
                throw new MappingException("Severity is null or empty");
            // Needs at least two coordinates. For example, [12.5, 41.9] passes, while [12.5] or an
            // empty list fails.
            if (message.location == null || message.location.coordinates == null || message.location.coordinates.Count < 2)
                throw new MappingException("Location not valid");
            
        }
    }
}
