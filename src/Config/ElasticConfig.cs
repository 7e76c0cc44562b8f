/*
 * Holds the adapter's settings: the source name, two MQTT client setups, and lists that turn
 * Elastic's category, sub-category and severity strings into Omnia's integer codes. A second pair
 * of lists, with fixed quality and validity values, is grouped under DenmConfig. OmniaEventManager
 * looks up each incoming string in the Omnia lists and fails the event when none matches.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Messaging.Mqtt.Config;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config
{
    /// <summary>
    /// Getter-only view given to consumers; ElasticConfig below adds the setters.
    /// </summary>
    public interface IElasticConfig
    {
        DenmConfig DenmConfig { get; }
        string Source { get; }
        MqttConfiguration ElasticMqttClient { get; }
        MqttConfiguration DenmMqttClient { get; }
        // Omnia's type, sub-type and severity for Elastic's category, sub-category and severity
        List<ElasticMapper> EventTypeMappings { get; }
        List<ElasticMapper> EventSubTypeMappings { get; }
        List<ElasticMapper> SeverityMappings { get; }
    }

    public class ElasticConfig : IElasticConfig
    {
        public DenmConfig DenmConfig { get; set; }
        public string Source { get; set; }
        public MqttConfiguration ElasticMqttClient { get; set; }
        public MqttConfiguration DenmMqttClient { get; set; }
        public List<ElasticMapper> EventTypeMappings { get; set; }
        public List<ElasticMapper> EventSubTypeMappings { get; set; }
        public List<ElasticMapper> SeverityMappings { get; set; }
    }

    public class DenmConfig
    {
        public List<ElasticMapper> EventTypeMappings { get; set; }
        public List<ElasticMapper> EventSubTypeMappings { get; set; }
        public int InformationQuality { get; set; }
        public int ValidityDuration { get; set; }
    }

    public class ElasticMapper
    {
        /// <summary>
        /// Compared with ==, so case and spacing must equal the incoming value exactly; when
        /// entries repeat a value, the first one wins.
        /// </summary>
        public string ElasticValue { get; set; }
        public int MappingValue { get; set; }
    }
}
