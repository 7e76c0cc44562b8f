/*
 * Runs the whole program end to end: alerts are published to elastic/alerts over MQTT, and the
 * tests poll the repositories, the captured console log and the messages seen on denm/events until
 * the expected outcome appears. All tests share one ServiceFixture, so one program, one database
 * and one log serve them all. Each test therefore works under ids from NewId and filters by them,
 * because rows left by earlier tests remain. A few tests skip MQTT and instead call the managers
 * directly or start extra hosted services, to reach retries, clean-up and disabled configurations.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Services;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;
using static Braroro.Elvovia.TC.Omnia.ElasticAdapter.Tests.ServiceFixture;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Tests
{
    /// <summary>
    /// Tests in the "service" collection share one ServiceFixture, and xUnit does not run tests of
    /// the same collection in parallel, so each test has the running program to itself.
    /// </summary>
    [Collection("service")]
    public class JobTests
    {
        private readonly ServiceFixture service;

        public JobTests(ServiceFixture service) => this.service = service;

        [Fact]
        public void Start_SubscribesAndTicksBothTimers()
        {
            // The fixture only waited for the subscription line, so the START lines may not have
            // been written yet; WaitFor polls for up to about ten seconds.
            WaitFor(() => service.Log.Contains("START SyncService") && service.Log.Contains("START LogErrorMessageService"));
            Assert.Contains("Subscribed to elastic/alerts", service.Log);
        }

        [Fact]
        public async Task Start_DisabledServicesOnlySayNotEnable()
        {
            // Only log text written after this point is examined, so lines from the running
            // program and from earlier tests don't count.
            var before = service.Log.Length;
            // These are new instances, apart from the hosted services the program already runs,
            // each resolved with a "config" argument whose Enabled is false.
            var services = new IHostedService[]
            {
                Resolve<MessageService>(Tuple.Create<string, object>("config", new MessageServiceConfig { Enabled = false })),
                Resolve<SyncService>(Tuple.Create<string, object>("config", new SyncServiceConfig { Enabled = false })),
                Resolve<LogErrorMessageService>(Tuple.Create<string, object>("config", new LogErrorMessageServiceConfig { Enabled = false })),
            };
            foreach (var hosted in services)
                await hosted.StartAsync(default);

            // Splitting on the phrase gives one more piece than there are matches, so 4 pieces
            // means exactly three messages, one per service.
            WaitFor(() => service.Log.Substring(before).Split("is not enable").Length == 4);
            Assert.DoesNotContain("Subscribed", service.Log.Substring(before));
        }

        [Fact]
        public void Intake_ValidAlertIsStoredWithItsRawTextAndSetDataFields()
        {
            var alert = Alert(NewId());
            var stored = service.PublishAndWait(alert);

            // JsonMessage must hold the text exactly as JObject.ToString produced it for
            // publishing, formatting included.
            Assert.Equal(alert.ToString(), stored.JsonMessage);
            Assert.Equal("Queue on the ring road", stored.Description);
            var parameters = Resolve<IRepository<EventParameter>>().GetAll().Where(p => p.EventInstanceID == stored.EventInstanceID);
            // Each entry of the alert's data object is expected as one parameter row under the
            // event's id; sorting removes any dependence on row order ("initialFrame" sorts before
            // "videoURL").
            Assert.Equal(new[] { "initialFrame=120", "videoURL=http://cameras.test/12.mp4" }, parameters.Select(p => p.Key + "=" + p.Value).OrderBy(x => x));
        }

        [Fact]
        public void Intake_EachInvalidAlertIsRecordedWithItsReason()
        {
            // Each case removes one field from an otherwise valid alert and pairs it with the
            // ErrorMessage expected for that field.
            var cases = new (string Field, string Reason)[]
            {
                ("id", "Message ID is null or empty"), ("validFrom", "ValidFrom is null or empty"), ("validTo", "ValidTo is null or empty"),
                ("category", "Category is null or empty"), ("subCategory", "SubCategory is null or empty"),
                ("severity", "Severity is null or empty"), ("location", "Location not valid"),
            };
            foreach (var (field, reason) in cases)
            {
                var id = NewId();
                var alert = Alert(id);
                alert.Remove(field);
                // When "id" itself is removed, the marker still carries the id inside the raw
                // JSON, and Errors also matches rows whose JsonMessage contains it.
                alert["marker"] = id;
                service.Publish(alert);
                // Publish is used rather than PublishAndWait because an invalid alert should
                // produce no stored row, and PublishAndWait waits for one.
                WaitFor(() => Errors(id).Any());

                var record = Assert.Single(Errors(id));
                Assert.Equal(reason, record.ErrorMessage);
                Assert.Equal(alert.ToString(), record.JsonMessage);
                Assert.Null(Event(id));
            }
        }

        [Fact]
        public void Store_SameIdAgainUpdatesTheOneRowAndSendsItAgain()
        {
            var id = NewId();
            var first = service.PublishAndWait(Alert(id));
            var alert = Alert(id);
            alert["description"] = "Accident cleared";
            alert["data"] = new JObject { ["finalFrame"] = "480" };
            service.Publish(alert);
            // The stub gateway hands every accepted event a new Guid code, so a changed EventCode
            // shows that the second alert was sent to Omnia again.
            WaitFor(() => Event(id).EventCode is { } code && code != first.EventCode);

            // A single row under this id shows that the second alert updated the first one instead
            // of inserting another.
            Assert.Single(Resolve<IRepository<EventInstance>>().GetAll(), e => e.EventInstanceID == id);
            Assert.Equal("Accident cleared", Event(id).Description);
            // Parameters are expected to be replaced, not merged: videoURL and initialFrame from
            // the first alert must be gone.
            Assert.Equal(new[] { "finalFrame" }, Resolve<IRepository<EventParameter>>().GetAll().Where(p => p.EventInstanceID == id).Select(p => p.Key));
        }

        [Fact]
        public void Omnia_MappedEventIsKeptByTheGatewayWithItsCode()
        {
            var stored = service.PublishAndWait(Alert(NewId()));

            Assert.True(stored.SentToOmnia);
            // Expected mapping for the default alert (traffic, trafficJam, high): Omnia type 1,
            // subtype 10, severity 3.
            Assert.Equal((1, 10, 3), (stored.EventType, stored.EventSubType, stored.Severity));
            // The gateway logs the code it returns, so this line proves that the row's EventCode
            // came from the gateway's report; the coordinates print in the order Alert gives them.
            Assert.Contains($"Omnia gateway kept event {stored.EventCode}: category 1/10, classification 3, location 9.19 45.46", service.Log);
        }

        [Fact]
        public void Denm_MappedEventReachesTheDenmServiceWithItsCauseCode()
        {
            var stored = service.PublishAndWait(Alert(NewId()));

            Assert.True(stored.SentToDenm);
            Assert.Equal((1, 1, 3), (stored.DenmEventType, stored.DenmEventSubType, stored.DenmInformationQuality));
            // DenmServer prints each accepted body on one "DENM took:" line, and Single also
            // checks that the event reached it exactly once.
            var took = service.Log.Split('\n').Single(l => l.StartsWith("DENM took:") && l.Contains(stored.EventInstanceID));
            Assert.Contains("\"EventType\":1,\"EventSubType\":1", took);
        }

        [Fact]
        public void Publish_EventTakenByDenmGoesOutOnTheOutputTopic()
        {
            var id = NewId();
            service.PublishAndWait(Alert(id));

            // Published is filled by the fixture's own subscription to denm/events; the output may
            // arrive after PublishAndWait returns, hence the wait.
            WaitFor(() => service.Published.Any(m => m.Contains(id)));
            var published = JObject.Parse(service.Published.Single(m => m.Contains(id)));
            Assert.Equal(id, (string)published["EventInstanceID"]);
            Assert.True((bool)published["SentToDenm"]);
        }

        [Fact]
        public async Task Retry_SyncSendsWhatDenmCouldNotTake()
        {
            var id = NewId();
            // With the DENM listener closed, the send is expected to fail and be recorded; the
            // finally block restarts it so later tests sharing the fixture still have a server.
            service.StopDenm();
            try
            {
                var stored = service.PublishAndWait(Alert(id));
                Assert.False(stored.SentToDenm);
                Assert.Contains(Errors(id), e => e.ErrorMessage.StartsWith("Denm service not reachable"));
            }
            finally
            {
                service.StartDenm();
            }

            // SyncEvents is called directly so the retry happens now rather than on the program's
            // own schedule.
            await Resolve<IEventInstanceManager>().SyncEvents();

            Assert.True(Event(id).SentToDenm);
            WaitFor(() => service.Published.Any(m => m.Contains(id)));
        }

        [Fact]
        public async Task CleanUp_DeletesOnlyRecordsOlderThanTheRetention()
        {
            var repository = Resolve<IRepository<LogErrorMessage>>();
            var (oldId, newId) = (NewId(), NewId());
            // One record is just over 30 days old and one just under, so the retention boundary is
            // expected to lie between them; LogTimeUTC is stored as round-trip "o" text.
            await repository.AddAsync(new LogErrorMessage { EventInstanceID = oldId, LogTimeUTC = Clock.Now.AddDays(-31).ToString("o"), ErrorMessage = "old" });
            await repository.AddAsync(new LogErrorMessage { EventInstanceID = newId, LogTimeUTC = Clock.Now.AddDays(-29).ToString("o"), ErrorMessage = "new" });

            await Resolve<ILogErrorMessageManager>().DeleteExpiredErrorMessages();

            Assert.Empty(Errors(oldId));
            Assert.Single(Errors(newId));
        }
    }
}
