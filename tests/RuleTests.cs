/*
 * Checks the cases where an alert reaches only one target or none, and how DenmEventManager treats
 * each kind of reply from DENM. The first test drives alerts through MQTT and reads the outcome
 * from the shared fixture's store. The second calls SendEvent directly with hand-built
 * EventInstance rows and builds a manager aimed at an address with no listener.
 */
using System;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Xunit;
using static Braroro.Elvovia.TC.Omnia.ElasticAdapter.Tests.ServiceFixture;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Tests
{
    [Collection("service")]
    public class RuleTests
    {
        private readonly ServiceFixture service;

        public RuleTests(ServiceFixture service) => this.service = service;

        [Fact]
        public void NotSent_MissingMappingOrRefusalIsRecordedAndTheEventStaysUnsentThere()
        {
            // A non-traffic category makes Alert use subCategory "fog"; "weather" is expected to
            // have a DENM mapping but no Omnia one.
            var weather = service.PublishAndWait(Alert(NewId(), "weather"));
            Assert.Contains(Errors(weather.EventInstanceID), e => e.ErrorMessage == "EventType 'weather' not found in Omnia EventTypeMappings configuration mapping");
            Assert.Equal((false, true), (weather.SentToOmnia, weather.SentToDenm));

            // "environment" is expected to have a mapping for neither target.
            var environment = service.PublishAndWait(Alert(NewId(), "environment"));
            Assert.Contains(Errors(environment.EventInstanceID), e => e.ErrorMessage == "EventType 'environment' not found in Denm EventTypeMappings configuration mapping");
            Assert.Equal((false, false), (environment.SentToOmnia, environment.SentToDenm));

            var alert = Alert(NewId());
            // "soon" is not a date, so the event is expected to reach the gateway without a start
            // time. The gateway's Check then refuses it; DenmServer never looks at times, so DENM
            // still takes it.
            alert["validFrom"] = "soon";
            var refused = service.PublishAndWait(alert);
            Assert.Contains(Errors(refused.EventInstanceID), e => e.ErrorMessage == $"Event '{refused.EventInstanceID}' not sent to Omnia. StartTime is missing");
            Assert.Equal((false, true), (refused.SentToOmnia, refused.SentToDenm));
        }

        [Fact]
        public async Task Denm_ReplyBranches()
        {
            // Builds a row that DenmServer would accept except for the cause code; this local
            // function hides ServiceFixture.Event inside this test.
            EventInstance Event(int causeCode) => new EventInstance
            {
                EventInstanceID = NewId(), DenmEventType = causeCode, DenmEventSubType = 0, DenmInformationQuality = 3,
                X = 9.19, Y = 45.46, StartTime = "2026-12-18T10:00:00Z", EndTime = "2026-12-18T12:00:00Z",
            };
            var manager = Resolve<IDenmEventManager>();

            // 2 is expected to be a defined EventType value, so DenmServer answers 201.
            var accepted = Event(2);
            Assert.True(await manager.SendEvent(accepted));
            Assert.Empty(Errors(accepted.EventInstanceID));

            // The service's BadRequest counts as taken, as DenmEventManager reads it, and is recorded.
            var refused = Event(300);
            // 300 is not a defined EventType value, so DenmServer answers 400 with a DenmResponse
            // whose Message ends up in the recorded error.
            Assert.True(await manager.SendEvent(refused));
            Assert.Equal("Send Denm - Error with code BadRequest. Msg: EventType 300 is not a DENM cause code", Assert.Single(Errors(refused.EventInstanceID)).ErrorMessage);

            var unreachable = Event(2);
            // The "denmRestClientConfig" argument swaps in a URL on port 9, where nothing is
            // expected to listen, so the send fails instead of getting an answer.
            var offline = Resolve<DenmEventManager>(Tuple.Create<string, object>("denmRestClientConfig", new DenmRestClientConfig { Url = "http://localhost:9/denm", Timeout = 2000 }));
            Assert.False(await offline.SendEvent(unreachable));
            Assert.StartsWith("Denm service not reachable", Assert.Single(Errors(unreachable.EventInstanceID)).ErrorMessage);
        }
    }
}
