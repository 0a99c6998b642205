/*
 * Checks how CacheHandler decides which events stay in memory and which go to its storage
 * callback. Every spilled event is appended to one shared list, so the assertions read the spill
 * order directly.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LANNOLIX.Telemetry.Tests
{
    public class CacheHandlerTests
    {
        private readonly List<TelemetryEvent> stored = new List<TelemetryEvent>();

        private CacheHandler NewHandler(int maxEventsStoredInMemory)
        {
            return new CacheHandler(stored.Add, null) { MaxEventsStoredInMemory = maxEventsStoredInMemory };
        }

        [Fact]
        public void WithNoRoomInMemoryEveryEventGoesToStorage()
        {
            var handler = NewHandler(0);
            handler.WriteToCache(new CustomEvent("Q", Verbosity.Quiet));

            Assert.Equal(new[] { "Q" }, stored.Select(e => e.Name));
        }

        [Fact]
        public void AFullCacheSpillsTheOldestLowestPriorityEvent()
        {
            // Trace with room for three: Q1 spills V1, the oldest Verbose event, and N2 spills V2.
            // N3 is spilled itself, since nothing held is more verbose than it. Q2 and Q3 spill N1
            // and N2, and Q4 finds only Quiet events and is spilled.
            var handler = NewHandler(3);
            handler.WriteToCache(new CustomEvent("N1", Verbosity.Normal));
            handler.WriteToCache(new CustomEvent("V1", Verbosity.Verbose));
            handler.WriteToCache(new CustomEvent("V2", Verbosity.Verbose));
            Assert.Empty(stored);

            handler.WriteToCache(new CustomEvent("Q1", Verbosity.Quiet));
            handler.WriteToCache(new CustomEvent("N2", Verbosity.Normal));
            handler.WriteToCache(new CustomEvent("N3", Verbosity.Normal));
            handler.WriteToCache(new CustomEvent("Q2", Verbosity.Quiet));
            handler.WriteToCache(new CustomEvent("Q3", Verbosity.Quiet));
            handler.WriteToCache(new CustomEvent("Q4", Verbosity.Quiet));

            Assert.Equal(new[] { "V1", "V2", "N3", "N1", "N2", "Q4" }, stored.Select(e => e.Name));
        }
    }
}
