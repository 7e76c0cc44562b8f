/*
 * Settings for the REST client to DENM and for three background services: message receipt,
 * periodic sync and cleanup of logged errors. Each comes as a getter-only interface plus a class
 * with setters.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Rest;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config
{
    public interface IDenmRestClientConfig : IRestClientConfig { }

    public class DenmRestClientConfig : IDenmRestClientConfig
    {
        public string Url { get; set; }
        /// <summary>
        /// Stays 10000 unless the setting supplies another value.
        /// </summary>
        public int Timeout { get; set; } = 10000;
    }

    public interface IMessageServiceConfig
    {
        bool Enabled { get; }
        string[] ReceiveMessageTopics { get; }
    }

    public class MessageServiceConfig : IMessageServiceConfig
    {
        public bool Enabled { get; set; }
        public string[] ReceiveMessageTopics { get; set; }
    }

    public interface ISyncServiceConfig
    {
        bool Enabled { get; }
        int Timer { get; }
        string[] EventOutputTopics { get; }
    }

    public class SyncServiceConfig : ISyncServiceConfig
    {
        public bool Enabled { get; set; }
        public int Timer { get; set; }
        public string[] EventOutputTopics { get; set; }
    }

    public interface ILogErrorMessageServiceConfig
    {
        bool Enabled { get; }
        int Timer { get; }
        /// <summary>
        /// Days an error message is kept. DeleteExpiredErrorMessages removes every message logged
        /// more than this many days before now, so 0 removes all messages logged up to now.
        /// </summary>
        int RetentionDays { get; }
    }

    public class LogErrorMessageServiceConfig : ILogErrorMessageServiceConfig
    {
        public bool Enabled { get; set; }
        public int Timer { get; set; }
        public int RetentionDays { get; set; }
    }
}
