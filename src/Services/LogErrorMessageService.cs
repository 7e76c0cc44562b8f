/*
 * When enabled, runs a periodic cleanup that deletes expired error-message records through the
 * error-message manager. Each tick blocks until the deletion completes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Services
{
    public class LogErrorMessageService : HostedServiceBase
    {
        private readonly ILogErrorMessageServiceConfig config;
        private readonly ILogErrorMessageManager manager;

        public LogErrorMessageService(ILogErrorMessageServiceConfig config, ILogErrorMessageManager manager)
            => (this.config, this.manager) =
            (config ?? throw new ArgumentNullException(nameof(config)),
            manager ?? throw new ArgumentNullException(nameof(manager)));

        /// <summary>
        /// With the service disabled, no timer is started and the method returns at once.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken) {
            if (!config.Enabled) {
                Logger.Info("LogErrorMessageService is not enable");
                return Task.CompletedTask;
            }

            StartTimer(config.Timer);
            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state) {
            Logger.Info("START LogErrorMessageService");
            // Wait() keeps the tick busy until the delete finishes, so its log lines bracket the
            // whole operation.
            manager.DeleteExpiredErrorMessages().Wait();
            Logger.Info("END LogErrorMessageService");
        }
    }
}
