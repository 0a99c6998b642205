using System.Collections.Generic;

namespace LANNOLIX.Telemetry
{
    /**
    * Class for cacheing telemetry events in memory and persisting them to storage only when needed
    * (when the number of cached events exceeds the maximum allowed value of events to keep in memory)
    **/
    public class CacheHandler
    {
        /// <summary>
        /// One list per priority level, each in arrival order, so the oldest event of a level is
        /// always at the front.
        /// </summary>
        private Dictionary<Verbosity, LinkedList<TelemetryEvent>> eventCache;
        /// <summary>
        /// Counts only events added while below the limit; swaps that evict one event and add
        /// another leave it unchanged.
        /// </summary>
        private int currentCacheSize;

        public delegate void WriteToStorageDelegate(TelemetryEvent telemetryEvent);
        public delegate IList<TelemetryEvent> ReadFromStorageDelegate(int maxNumberOfEvents);
        public WriteToStorageDelegate WriteToStorage { private get; set; }
        public ReadFromStorageDelegate ReadFromStorage { private get; set; }
        /// <summary>
        /// Defaults to zero, which makes every event go straight to storage until it is raised.
        /// </summary>
        public int MaxEventsStoredInMemory { get; set; }

        public CacheHandler(WriteToStorageDelegate writer, ReadFromStorageDelegate reader)
        {
            WriteToStorage = writer;
            ReadFromStorage = reader;
            eventCache = new Dictionary<Verbosity, LinkedList<TelemetryEvent>>();
            eventCache[Verbosity.Quiet] = new LinkedList<TelemetryEvent>();
            eventCache[Verbosity.Normal] = new LinkedList<TelemetryEvent>();
            eventCache[Verbosity.Verbose] = new LinkedList<TelemetryEvent>();
            currentCacheSize = 0;
        }

        // Saving an event to cache, writes the oldest, lowest-priority event to storage if the cache is full
        public void WriteToCache(TelemetryEvent telemetryEvent)
        {
            // Below the limit the event is kept whatever its priority, so a full cache may still
            // hold low-priority events.
            if (currentCacheSize < MaxEventsStoredInMemory)
            {
                eventCache[telemetryEvent.EventPriorityLevel].AddLast(telemetryEvent);
                currentCacheSize++;
            }
            // enforce most recent high priority events by removing older events
            else if (eventCache[Verbosity.Verbose].Count > 0)
            {
                TelemetryEvent temp = eventCache[Verbosity.Verbose].First.Value;
                eventCache[Verbosity.Verbose].RemoveFirst();
                WriteToStorage(temp);
                eventCache[telemetryEvent.EventPriorityLevel].AddLast(telemetryEvent);
            }
            else if (telemetryEvent.EventPriorityLevel == Verbosity.Quiet && eventCache[Verbosity.Normal].Count > 0)
            {
                TelemetryEvent temp = eventCache[Verbosity.Normal].First.Value;
                eventCache[Verbosity.Normal].RemoveFirst();
                WriteToStorage(temp);
                eventCache[telemetryEvent.EventPriorityLevel].AddLast(telemetryEvent);
            }
            else
            {
                // Nothing of lower priority to evict, so the incoming event goes to storage
                // instead of the cache.
                WriteToStorage(telemetryEvent);
            }
        }
    }
}
