/*
 * Checks how queued events fire on Update and how caching holds sent events until a flush. A
 * RecordingEndpoint captures each name and a copy of its data. EventOrderedId values show when
 * numbering happens relative to caching.
 */
using Xunit;

namespace LANNOLIX.Telemetry.Tests
{
    public class QueueAndCachingTests
    {
        /// <summary>
        /// Its replacement keeps the same Data under a new name, so the flush test can tell which
        /// of the two reached the endpoint.
        /// </summary>
        private class HeavyEvent : CustomEvent, IRequireSpecialCachingEvent
        {
            public HeavyEvent() : base("Heavy", Verbosity.Quiet)
            {
            }

            public TelemetryEvent CreateCachedEvent()
            {
                return new CustomEvent("HeavyCached", Data, Verbosity.Quiet);
            }
        }

        [Fact]
        public void UpdateFiresReadyEventsAndKeepsOnlyThoseThatStay()
        {
            var endpoint = new RecordingEndpoint();
            var manager = new TelemetryManager("1.2.3", _ => { }, endpoint);
            var ready = false;
            // This event is queued while the bar is still at its default, and it is never sent,
            // even though the bar is raised before the first Update.
            manager.AddToQueue(new CustomQueuedTelemetryEvent("TooDetailed"));
            manager.AddToQueue(new CustomQueuedTelemetryEvent("Once", Verbosity.Quiet));
            manager.AddToQueue(new CustomQueuedTelemetryEvent("Repeat", Verbosity.Quiet)
                { ShouldIStayInQueueAfterFiringCallback = () => true });
            manager.AddToQueue(new CustomQueuedTelemetryEvent("Later", Verbosity.Quiet)
                { ShouldIFireNowCallback = () => ready });
            manager.EventVerbosityBar = Verbosity.Verbose;

            manager.Update();
            ready = true;
            manager.Update();

            // VerbosityChanged comes first because raising the bar sends it at once. Once fires a
            // single time and leaves, Repeat stays and fires on both updates, and Later waits
            // until its callback sees ready.
            Assert.Equal(new[] { "VerbosityChanged", "Once", "Repeat", "Repeat", "Later" }, endpoint.Names);
        }

        [Fact]
        public void CachedEventsWaitForTheFlushAndKeepTheirOrderNumbers()
        {
            var endpoint = new RecordingEndpoint();
            var manager = new TelemetryManager("1.2.3", _ => { }, endpoint);
            manager.CacheEvents = true;
            manager.Send(new CustomEvent("A", Verbosity.Quiet));
            manager.CacheEvents = false;
            manager.Send(new CustomEvent("C", Verbosity.Quiet));
            manager.CacheEvents = true;
            manager.Send(new CustomEvent("B", Verbosity.Quiet));
            Assert.Equal(new[] { "C" }, endpoint.Names);

            manager.FlushCachedEvents();
            // CacheEvents is still true here, since a flush does not turn caching off, so D waits
            // for the second flush.
            manager.Send(new CustomEvent("D", Verbosity.Quiet));
            manager.FlushCachedEvents();

            Assert.Equal(new[] { "C", "A", "B", "D" }, endpoint.Names);
            // Order ids are assigned at Send time, not at delivery: A got 1 before C got 2, even
            // though C reached the endpoint first.
            Assert.Equal(new object[] { 2, 1, 3, 4 }, endpoint.Events.ConvertAll(e => e.Data["EventOrderedId"]));
        }

        [Fact]
        public void AnEventThatStaysInTheQueueIsCachedWithTheMetadataOfEachFiring()
        {
            var endpoint = new RecordingEndpoint();
            var manager = new TelemetryManager("1.2.3", _ => { }, endpoint);
            manager.AddToQueue(new CustomQueuedTelemetryEvent("Repeat", Verbosity.Quiet)
                { ShouldIStayInQueueAfterFiringCallback = () => true });
            manager.CacheEvents = true;
            manager.Update();
            manager.Update();
            manager.FlushCachedEvents();

            // Each Update firing is numbered separately, so the repeating event is cached twice,
            // with ids 1 and 2.
            Assert.Equal(new object[] { 1, 2 }, endpoint.Events.ConvertAll(e => e.Data["EventOrderedId"]));
        }

        [Fact]
        public void AnEventWithSpecialCachingIsFlushedAsItsReplacement()
        {
            var endpoint = new RecordingEndpoint();
            var manager = new TelemetryManager("1.2.3", _ => { }, endpoint);
            manager.Send(new HeavyEvent());
            manager.CacheEvents = true;
            manager.Send(new HeavyEvent());
            manager.FlushCachedEvents();

            // The uncached send delivers the event itself, while the cached one arrives as
            // whatever CreateCachedEvent returned.
            Assert.Equal(new[] { "Heavy", "HeavyCached" }, endpoint.Names);
        }
    }
}
