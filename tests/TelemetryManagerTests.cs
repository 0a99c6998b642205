/*
 * Checks TelemetryManager's public behaviour: metadata stamping, filtering by verbosity and by
 * name, server-only events, logging levels, failing endpoints, endpoint lists and constructor
 * checks. Each test builds its own manager around a RecordingEndpoint and asserts on what arrived.
 * ManagerOwner is static state, so the test that changes it puts it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LANNOLIX.Telemetry.Tests
{
    public class TelemetryManagerTests
    {
        /// <summary>
        /// Throws synchronously from SendEvent, before any Task exists; the test only completes if
        /// Send catches this rather than passing it on.
        /// </summary>
        private class ThrowingEndpoint : IEndpoint
        {
            public Task SendEvent(string eventName, IDictionary<string, object> data)
            {
                throw new InvalidOperationException("endpoint down");
            }
        }

        /// <summary>
        /// Uses a logger that discards messages, so only endpoint traffic is checked.
        /// </summary>
        private static TelemetryManager NewManager(RecordingEndpoint endpoint,
            TelemetryManager.GetConfigOverride getConfigOverride = null)
        {
            return new TelemetryManager("1.2.3", _ => { }, endpoint, getConfigOverride);
        }

        [Fact]
        public void SendStampsMetadataAndReachesTheEndpoint()
        {
            var endpoint = new RecordingEndpoint();
            var manager = NewManager(endpoint);
            manager.MetadataCallbacks["Player"] = () => "Alex";
            manager.Send(new CustomEvent("First", new Dictionary<string, object> { ["Score"] = 7 }, Verbosity.Quiet));
            // A metadata callback under an existing key replaces the stamped value. The second
            // event carries this string as Version instead of the constructor's "1.2.3".
            manager.MetadataCallbacks["Version"] = () => "from callback";
            manager.Send(new CustomEvent("Second", Verbosity.Quiet));

            Assert.Equal(new[] { "First", "Second" }, endpoint.Names);
            var first = endpoint.Events[0].Data;
            Assert.Equal(7, first["Score"]);
            Assert.Equal(manager.sessionId, first["SessionId"]);
            // Numbering starts at 1 for a new manager and rises by one per sent event.
            Assert.Equal(1, first["EventOrderedId"]);
            var stamp = (string)first["TimeStampUTC"];
            // The stamp must be ISO 8601 with milliseconds and an explicit +00:00 offset, and must
            // parse to a time within a minute of now.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}\+00:00$", stamp);
            Assert.True((DateTimeOffset.UtcNow - DateTimeOffset.Parse(stamp)).Duration() < TimeSpan.FromMinutes(1));
            Assert.Equal("1.2.3", first["Version"]);
            Assert.Equal("Alex", first["Player"]);
            var second = endpoint.Events[1].Data;
            Assert.Equal(2, second["EventOrderedId"]);
            Assert.Equal("from callback", second["Version"]);
        }

        [Fact]
        public void VerbosityBarAndNameOverridesDecideWhatPasses()
        {
            var endpoint = new RecordingEndpoint();
            // Overrides are keyed by event name. True lets Chatty through below the bar, and false
            // blocks Muted, even though Quiet events otherwise pass at the default bar.
            var manager = NewManager(endpoint,
                () => Task.FromResult(new Dictionary<string, bool> { ["Chatty"] = true, ["Muted"] = false }));
            manager.Send(new CustomEvent("Detail"));
            manager.Send(new CustomEvent("Chatty"));
            manager.Send(new CustomEvent("Muted", Verbosity.Quiet));
            manager.EventVerbosityBar = Verbosity.Verbose;
            manager.Send(new CustomEvent("Detail"));

            Assert.Equal(new[] { "Chatty", "VerbosityChanged", "Detail" }, endpoint.Names);
        }

        [Fact]
        public void ServerOnlyEventsPassOnlyWhenTheServerOwnsTheManager()
        {
            var endpoint = new RecordingEndpoint();
            var manager = NewManager(endpoint,
                () => Task.FromResult(new Dictionary<string, bool> { ["Secret"] = true }));
            // ManagerOwner is static and shared by all managers, so the previous value is restored
            // in the finally block to keep other tests unaffected.
            var previousOwner = TelemetryManager.ManagerOwner;
            try
            {
                TelemetryManager.ManagerOwner = "Client";
                // Under the Client owner, the server-only event is dropped even though its name
                // override allows it.
                manager.Send(new CustomEvent("Secret", Verbosity.Quiet) { IsServerOnlyEvent = true });
                Assert.Empty(endpoint.Events);
                TelemetryManager.ManagerOwner = "Server";
                manager.Send(new CustomEvent("Secret", Verbosity.Quiet) { IsServerOnlyEvent = true });
                Assert.Single(endpoint.Events);
            }
            finally
            {
                TelemetryManager.ManagerOwner = previousOwner;
            }
        }

        [Fact]
        public void ChangingTheBarAnnouncesItOnce()
        {
            var endpoint = new RecordingEndpoint();
            var manager = NewManager(endpoint);
            manager.EventVerbosityBar = Verbosity.Normal;
            // Assigning the same value again announces nothing, so one VerbosityChanged event
            // arrives, carrying the new level under the Verbosity key.
            manager.EventVerbosityBar = Verbosity.Normal;

            var announced = Assert.Single(endpoint.Events);
            Assert.Equal("VerbosityChanged", announced.Name);
            Assert.Equal(Verbosity.Normal, announced.Data["Verbosity"]);
        }

        [Fact]
        public void LogsFollowTheLoggingBar()
        {
            var log = new List<string>();
            var manager = new TelemetryManager("1.2.3", log.Add, new RecordingEndpoint());
            // The constructor logs the new session id as soon as it is created.
            Assert.Contains(log, line => line.Contains("sessionId " + manager.sessionId));
            var data = new Dictionary<string, object> { ["Score"] = 7 };

            manager.Send(new CustomEvent("Full", data, Verbosity.Quiet));
            Assert.Contains("[Telemetry] Sending event Full", log.Last());
            Assert.Contains("Score: 7", log.Last());

            // At Normal, the log line keeps the event name but drops the data. At Quiet, the Quiet
            // event is not logged at all.
            manager.LoggingVerbosityBar = Verbosity.Normal;
            manager.Send(new CustomEvent("Short", data, Verbosity.Quiet));
            Assert.Contains("[Telemetry] Sending event Short", log.Last());
            Assert.DoesNotContain("Score", log.Last());

            manager.LoggingVerbosityBar = Verbosity.Quiet;
            manager.Send(new CustomEvent("Silent", data, Verbosity.Quiet));
            Assert.DoesNotContain(log, line => line.Contains("Silent"));
        }

        [Fact]
        public void AFailingEndpointIsLoggedToEveryLogger()
        {
            var defaultLog = new List<string>();
            var extraLog = new List<string>();
            var manager = new TelemetryManager("1.2.3", defaultLog.Add, new ThrowingEndpoint());
            // Loggers added by name receive the same failure report as the logger passed to the
            // constructor.
            manager.Loggers["Extra"] = extraLog.Add;
            manager.Send(new CustomEvent("Lost", Verbosity.Quiet));

            foreach (var log in new[] { defaultLog, extraLog })
            {
                Assert.Contains(log, line => line.StartsWith("TelemetryManager.cs Send function") && line.Contains("endpoint down"));
            }
        }

        [Fact]
        public void AddedEndpointsReceiveUntilCleared()
        {
            var first = new RecordingEndpoint();
            var second = new RecordingEndpoint();
            var manager = NewManager(first);
            manager.AddEndpoint(second);
            manager.Send(new CustomEvent("Both", Verbosity.Quiet));
            // Clearing removes every endpoint, including the one passed to the constructor, so
            // Neither reaches no one.
            manager.ClearEndpoints();
            manager.Send(new CustomEvent("Neither", Verbosity.Quiet));

            Assert.Equal(new[] { "Both" }, first.Names);
            Assert.Equal(new[] { "Both" }, second.Names);
        }

        [Fact]
        public void TheConstructorRefusesANullLoggerOrEndpoint()
        {
            Assert.Throws<ArgumentNullException>(() => new TelemetryManager("1.2.3", null, new RecordingEndpoint()));
            Assert.Throws<ArgumentNullException>(() => new TelemetryManager("1.2.3", _ => { }, null));
        }

        [Fact]
        public void RemoveRedundantGuidFromPlayerNameDropsTheBracedPart()
        {
            // The braced suffix is dropped, and a name without braces comes back unchanged.
            Assert.Equal("Alex", TelemetryManager.RemoveRedundantGuidFromPlayerName("Alex{1234}"));
            Assert.Equal("Alex", TelemetryManager.RemoveRedundantGuidFromPlayerName("Alex"));
        }
    }
}
