/*
 * Records failed messages or events together with the error text and a timestamp, and deletes
 * records older than the configured retention. Both AddErrorMessage forms build a LogErrorMessage
 * and meet in Add, which stamps and stores it. DeleteExpiredErrorMessages reads every record and
 * parses its stored timestamp back to compare it with the limit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public interface ILogErrorMessageManager
    {
        Task AddErrorMessage(string jsonMessage, string errorMessage);
        Task AddErrorMessage(EventInstance eventInstance, string errorMessage);
        Task DeleteExpiredErrorMessages();
    }

    public class LogErrorMessageManager : ILogErrorMessageManager
    {
        private readonly IRepository<LogErrorMessage> repository;
        private readonly IMapperResolver mapper;
        private readonly ILogErrorMessageServiceConfig config;

        public LogErrorMessageManager(IRepository<LogErrorMessage> repository, IMapperResolver mapper, ILogErrorMessageServiceConfig config)
            => (this.repository, this.mapper, this.config) =
            (repository ?? throw new ArgumentNullException(nameof(repository)),
            mapper ?? throw new ArgumentNullException(nameof(mapper)),
            config ?? throw new ArgumentNullException(nameof(config)));

        public async Task AddErrorMessage(string jsonMessage, string errorMessage)
            => await Add(new LogErrorMessage { JsonMessage = jsonMessage }, errorMessage);

        public async Task AddErrorMessage(EventInstance eventInstance, string errorMessage)
            => await Add(mapper.Map<LogErrorMessage>(eventInstance), errorMessage);

        private async Task Add(LogErrorMessage logErrorMessage, string errorMessage)
        {
            // The round-trip format "o" keeps full precision and the kind of the time, so
            // FromString can read it back for the expiry check.
            logErrorMessage.LogTimeUTC = Clock.Now.ToString("o");
            logErrorMessage.ErrorMessage = errorMessage;
            await repository.AddAsync(logErrorMessage);
        }

        public async Task DeleteExpiredErrorMessages()
        {
            var limit = Clock.Now.AddDays(-config.RetentionDays);
            // Each timestamp is parsed to a DateTime, not compared as text. With RetentionDays 7
            // and now at noon on day 10, a message logged at 11:59 on day 3 is deleted and one
            // logged at 12:01 is kept. ToList fixes the set, so the logged count matches what was
            // passed to delete.
            var expired = repository.GetAll().Where(m => m.LogTimeUTC.FromString() < limit).ToList();
            await repository.DeleteAsync(expired);
            Logger.Info($"{expired.Count} expired error messages deleted");
        }
    }
}
