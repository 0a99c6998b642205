/*
 * Demonstrates the telemetry manager and the cache handler against a console endpoint, so each
 * event that gets past filtering is printed rather than sent. Main configures a manager, then
 * sends direct, queued and cached events. It ends by filling a small CacheHandler to show events
 * spilling to storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LANNOLIX.Telemetry.Example
{
    /// <summary>
    /// The caller's own endpoint: prints each event instead of sending it anywhere.
    /// </summary>
    public class ConsoleEndpoint : IEndpoint
    {
        public Task SendEvent(string eventName, IDictionary<string, object> data)
        {
            // Each data pair is printed as key=value, joined by commas inside literal braces.
            Console.WriteLine($"-> {eventName} {{ {string.Join(", ", data.Select(d => d.Key + "=" + d.Value))} }}");
            return Task.CompletedTask;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var manager = new TelemetryManager("1.0.0", message => Console.WriteLine("[log] " + message.TrimEnd()), new ConsoleEndpoint());
            manager.LoggingVerbosityBar = Verbosity.Normal;
            manager.MetadataCallbacks["Player"] = () => TelemetryManager.RemoveRedundantGuidFromPlayerName("Alex{1234}");

            manager.Send(new CustomEvent("GameStarted", new Dictionary<string, object> { ["Map"] = "Harbor" }, Verbosity.Quiet));
            // The manager tests expect an event with no verbosity given to be held back at the
            // default bar. After the bar is raised to Verbose, a VerbosityChanged event is
            // announced and the same event passes.
            manager.Send(new CustomEvent("MouseMoved"));
            manager.EventVerbosityBar = Verbosity.Verbose;
            manager.Send(new CustomEvent("MouseMoved"));

            manager.AddToQueue(new CustomQueuedTelemetryEvent("Heartbeat", Verbosity.Normal));
            manager.Update();

            manager.CacheEvents = true;
            manager.Send(new CustomEvent("Offline1", Verbosity.Normal));
            manager.Send(new CustomEvent("Offline2", Verbosity.Normal));
            Console.WriteLine("Flushing cached events:");
            manager.FlushCachedEvents();

            // With room for two events, Crash spills Detail, the most verbose one held. Chat is
            // then spilled itself, because nothing in memory is more verbose than Normal,
            // following the rule the cache tests check.
            var cache = new CacheHandler(e => Console.WriteLine("Spilled to storage: " + JsonConvert.SerializeObject(e)), null)
            {
                MaxEventsStoredInMemory = 2
            };
            cache.WriteToCache(new CustomEvent("Detail", Verbosity.Verbose));
            cache.WriteToCache(new CustomEvent("Score", new Dictionary<string, object> { ["Points"] = 10 }, Verbosity.Normal));
            cache.WriteToCache(new CustomEvent("Crash", Verbosity.Quiet));
            cache.WriteToCache(new CustomEvent("Chat", Verbosity.Normal));
        }
    }
}
