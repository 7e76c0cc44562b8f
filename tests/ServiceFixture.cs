/*
 * Starts the program once for the whole "service" collection and gives the tests ways to observe
 * it. Console output goes into a synchronized StringWriter before anything starts, so startup
 * lines are captured. The fixture's own MQTT client collects everything on denm/events. The
 * constructor returns only after the program logs its subscription to elastic/alerts, and the
 * static helpers build alerts, look up rows by id and poll with a time limit.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Libs.Messaging.Mqtt;
using Braroro.Elvovia.TC.Libs.Messaging.Mqtt.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using DenmService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Tests
{
    // The program as Program.Main starts it, with the DENM stand-in and mosquitto on localhost.
    public sealed class ServiceFixture : IDisposable
    {
        public const string DenmUrl = "http://localhost:5080/";
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Every write goes through this wrapper, which locks itself for each call, so Log can take
        /// the same lock for a consistent read.
        /// </summary>
        private readonly TextWriter syncLog;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Task program;
        /// <summary>
        /// A separate client on localhost:1883, used only by the tests to publish alerts and read
        /// the program's output.
        /// </summary>
        private readonly IMqttClient mqtt = new MqttClient(new MqttConfiguration());
        /// <summary>
        /// Not readonly because StartDenm replaces it after StopDenm.
        /// </summary>
        private DenmServer denm = new DenmServer(DenmUrl);

        public ConcurrentQueue<string> Published { get; } = new ConcurrentQueue<string>();

        public ServiceFixture()
        {
            syncLog = TextWriter.Synchronized(log);
            Console.SetOut(syncLog);
            mqtt.MessageReceived += (topic, payload) => Published.Enqueue(Encoding.UTF8.GetString(payload));
            // Subscribing before the program starts means no output message can be published
            // before the fixture listens.
            mqtt.Subscribe("denm/events");
            // Not awaited: Main runs until stop is cancelled, and the task is kept so Dispose can
            // wait for it.
            program = ServiceProgram.Main(DependencyFactory.Instance, stop.Token);
            // A test publishing right after construction relies on the program already listening
            // on the input topic.
            WaitFor(() => Log.Contains("Subscribed to elastic/alerts"));
        }

        public string Log { get { lock (syncLog) return log.ToString(); } }

        public static T Resolve<T>(params Tuple<string, object>[] arguments) => DependencyFactory.Instance.Resolve<T>(arguments);

        /// <summary>
        /// A new id for every call keeps each test's rows apart in the shared store.
        /// </summary>
        public static string NewId() => "test-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Tests rely on these exact values, for instance the description, the two data entries and
        /// the coordinate order 9.19, 45.46.
        /// </summary>
        public static JObject Alert(string id, string category = "traffic") => new JObject
        {
            ["id"] = id, ["type"] = "Alert", ["alertSource"] = "Camera 12", ["category"] = category, ["subCategory"] = category == "traffic" ? "trafficJam" : "fog",
            ["severity"] = "high", ["dateIssued"] = "2026-12-18T10:00:00Z", ["location"] = new JObject { ["type"] = "Point", ["coordinates"] = new JArray(9.19, 45.46) },
            ["validFrom"] = "2026-12-18T10:00:00Z", ["validTo"] = "2026-12-18T12:00:00Z", ["description"] = "Queue on the ring road",
            ["data"] = new JObject { ["videoURL"] = "http://cameras.test/12.mp4", ["initialFrame"] = "120" },
        };

        public void Publish(JObject alert) => mqtt.Publish("elastic/alerts", Encoding.UTF8.GetBytes(alert.ToString()));

        // Publishes the alert and waits until the program has stored it and DENM has taken it or failed.
        public EventInstance PublishAndWait(JObject alert)
        {
            var id = (string)alert["id"];
            Publish(alert);
            // Either outcome ends the wait: SentToDenm set, or any recorded error whose text
            // contains "Denm".
            WaitFor(() => Event(id) is { } stored && (stored.SentToDenm || Errors(id).Any(e => e.ErrorMessage.Contains("Denm"))));
            // A further 300 ms gives later updates to the same row time to land before it is read
            // again.
            Thread.Sleep(300);
            return Event(id);
        }

        public static EventInstance Event(string id) => Resolve<IRepository<EventInstance>>().Get(new object[] { id });

        /// <summary>
        /// Errors are matched by EventInstanceID or by the id appearing in the raw JSON, which also
        /// finds alerts whose id field was removed; the "== true" test skips rows with no
        /// JsonMessage.
        /// </summary>
        public static LogErrorMessage[] Errors(string id) => Resolve<IRepository<LogErrorMessage>>().GetAll().Where(m => m.EventInstanceID == id || m.JsonMessage?.Contains(id) == true).ToArray();

        public static void WaitFor(Func<bool> condition)
        {
            // Up to 100 checks 100 ms apart, about ten seconds; the assert evaluates the condition
            // once more, so it passes if the condition became true at the last moment.
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out");
        }

        /// <summary>
        /// Closing the listener ends DenmServer's Serve loop, so requests to DenmUrl then fail.
        /// </summary>
        public void StopDenm() => denm.Dispose();

        public void StartDenm() => denm = new DenmServer(DenmUrl);

        public void Dispose()
        {
            // Cancelling the token stops the program's host, and the fixture waits up to ten
            // seconds for it before closing DENM.
            stop.Cancel();
            program.Wait(TimeSpan.FromSeconds(10));
            denm.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one ServiceFixture for all test classes in this collection and disposes it
    /// after the last of them.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
