/*
 * Collects telemetry events, checks each against a verbosity bar and per-name overrides, stamps
 * session, order, time, version and callback metadata into its data, then either holds a cached
 * copy or logs it and hands it to every registered endpoint. Queued events sit in a list that
 * Update polls, firing and removing them according to their own callbacks. FlushCachedEvents turns
 * caching off and sends the held copies with the metadata they got when first sent. The endpoint
 * list is shared under one lock by AddEndpoint, ClearEndpoints and the send loop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace LANNOLIX.Telemetry
{
    public class TelemetryManager
    {
        public delegate Task<Dictionary<string, bool>> GetConfigOverride();
        public delegate void Logger(string message);
        public delegate object MetadataCallback();

        /// <summary>
        /// Counter for EventOrderedId; it is pre-incremented for each accepted Send, so the first
        /// event gets 1.
        /// </summary>
        private int eventId;
        private string applicationVersion;

        private Verbosity eventVerbosityBar;
        private IList<IQueuedTelemetryEvent> eventQueue;
        /// <summary>
        /// Copies held while CacheEvents is on; they already carry metadata and are sent later by
        /// FlushCachedEvents.
        /// </summary>
        private IList<TelemetryEvent> cachedEvents;

        public Guid sessionId { get; private set; }
        /// <summary>
        /// Stays false until the constructor ends, so Send drops any event raised during
        /// construction.
        /// </summary>
        private bool initializationComplete = false;
        private object eventSenderLock = new object();

        public TelemetryManager(string version, Logger debugLogger, IEndpoint eventSender, GetConfigOverride getConfigOverride = null)
        {
            // Blocks until the override task's result is available; a null delegate or null task
            // leaves an empty map, so no names are overridden.
            ConfigVerbosityOverride = getConfigOverride?.Invoke()?.Result ?? new Dictionary<string, bool>();
            Loggers = new Dictionary<string, Logger>();
            Loggers["Default"] = debugLogger;
            if (Loggers["Default"] == null)
            {
                throw new ArgumentNullException("Default Logger must not be null");
            }

            sessionId = Guid.NewGuid();
            eventId = 0;
            applicationVersion = version;
            _eventSenders = new List<IEndpoint>();
            if (eventSender == null)
            {
                throw new ArgumentNullException("eventSender must not be null");
            }
            AddEndpoint(eventSender);

            MetadataCallbacks = new Dictionary<string, MetadataCallback>();
            DataCache = new Dictionary<string, object>();
            // Quiet equals the field's default value, so this setter raises no VerbosityChanged
            // event; even if it did, Send would drop it before construction completes.
            EventVerbosityBar = Verbosity.Quiet;
            LoggingVerbosityBar = Verbosity.Verbose;
            eventQueue = new List<IQueuedTelemetryEvent>();
            cachedEvents = new List<TelemetryEvent>();
            WriteLog("TelemetryManager.ctor() sessionId " + sessionId.ToString() +
                "\nTelemetryManager.ctor() eventId " + eventId.ToString() +
                "\nTelemetryManager.ctor() eventSender " + eventSender?.ToString() +
                "\nTelemetryManager.ctor() applicationVersion " + applicationVersion +
                "\nTelemetryManager.ctor() metadataCallbacks " + MetadataCallbacks?.ToString() +
                "\nTelemetryManager.ctor() eventVerbosityBar " + EventVerbosityBar.ToString() +
                "\nTelemetryManager.ctor() loggingVerbosityBar " + LoggingVerbosityBar.ToString());

            initializationComplete = true;
        }

        public IDictionary<string, MetadataCallback> MetadataCallbacks { get; private set; }
        public IDictionary<string, bool> ConfigVerbosityOverride { get; private set; }
        public IDictionary<string, object> DataCache { get; private set; }
        public IDictionary<string, Logger> Loggers { get; private set; }
        public bool CacheEvents { get; set; }

        /// <summary>
        /// A read-only view of the same list that AddEndpoint and ClearEndpoints change.
        /// </summary>
        public IReadOnlyList<IEndpoint> eventSenders
        {
            get
            {
                return _eventSenders;
            }
        }
        private List<IEndpoint> _eventSenders { get; set; }
        /// <summary>
        /// Static, so shared by every manager; server-only events are dropped unless this is
        /// exactly "Server".
        /// </summary>
        public static string ManagerOwner { get; set; } = "Server";

        public void AddEndpoint(IEndpoint endpoint)
        {
            // Same lock the send loop holds, so the list never changes while an event is being
            // handed out.
            lock (eventSenderLock)
            {
                _eventSenders.Add(endpoint);
            }
        }

        public void ClearEndpoints()
        {
            lock (eventSenderLock)
            {
                _eventSenders.Clear();
            }
        }

        public Verbosity EventVerbosityBar
        {
            get { return eventVerbosityBar; }
            set
            {
                // Only a real change sends an event, at Quiet level, so it passes any bar unless
                // its name is overridden to false.
                if (value != eventVerbosityBar)
                {
                    eventVerbosityBar = value;
                    var verbosityChangedEvent = new CustomEvent("VerbosityChanged",
                        Verbosity.Quiet);
                    verbosityChangedEvent.Data["Verbosity"] = value;
                    Send(verbosityChangedEvent);
                }
            }
        }

        public Verbosity LoggingVerbosityBar { get; set; }

        public void Update()
        {
            // Index loop so entries can be removed mid-pass; after RemoveAt, i-- makes the entry
            // shifted into slot i get checked. E.g. queue [A, B] where A fires and leaves: A is
            // removed, i goes to -1 then 0, and B is checked.
            for (int i = 0; i < eventQueue.Count; i++)
            {
                var eventObj = eventQueue[i];
                if (eventObj.ShouldIFireNow())
                {
                    // Send still applies its own checks; the stay-in-queue callback is asked only
                    // after a fire.
                    Send(eventObj as TelemetryEvent);
                    if (!eventObj.ShouldIStayInQueueAfterFiring())
                    {
                        eventQueue.RemoveAt(i);
                        i--;
                    }
                }
            }
        }
        public void Send(TelemetryEvent telemetryEvent)
        {
            if (!initializationComplete)
            {
                return;
            }
            if (!EventIsValidToSend(telemetryEvent))
            {
                return;
            }
            // One UTC timestamp per Send, taken before caching, so cached events keep the time
            // they were sent, not flushed.
            var timestamp = DateTime.Now.ToUniversalTime();
            // Metadata goes into the caller's own Data dictionary, overwriting keys from any
            // earlier Send of the same object.
            AddMetadata(telemetryEvent.Data, timestamp);

            if (CacheEvents)
            {
                // A separate copy is stored so a later Send of the same event cannot rewrite this
                // one's metadata.
                cachedEvents.Add(telemetryEvent.GetCachableVersion());
                return;
            }
            sendEventWithPrewrittenMetadata(telemetryEvent);
        }

        private void sendEventWithPrewrittenMetadata(TelemetryEvent telemetryEvent)
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                // Quiet logs nothing, Normal logs the event name, Verbose adds one line per data
                // entry; the possibly empty text still goes to every logger.
                if (LoggingVerbosityBar > Verbosity.Quiet)
                {
                    builder.Append("[Telemetry] Sending event " + telemetryEvent.Name + "\n");
                    if (LoggingVerbosityBar == Verbosity.Verbose)
                    {
                        foreach (KeyValuePair<string, object> entry in telemetryEvent.Data)
                        {
                            builder.Append($"[Telemetry]     {entry.Key}: {entry.Value}\n");
                        }
                    }
                }
                WriteLog(builder.ToString());
                lock (eventSenderLock)
                {
                    foreach (var eSender in eventSenders)
                    {
                        // Each endpoint gets the same name and the same dictionary object.
                        eSender.SendEvent(telemetryEvent.Name, telemetryEvent.Data);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from logging or an endpoint ends the loop for the remaining
                // endpoints and is written to the loggers instead of thrown.
                WriteLog("TelemetryManager.cs Send function: " + e.ToString());
            }
        }

        public void AddToQueue(IQueuedTelemetryEvent queuedEvent)
        {
            var telemetryEvent = queuedEvent as TelemetryEvent;
            // Admission uses the bar at queue time and ignores ConfigVerbosityOverride; objects
            // that are not TelemetryEvents are dropped without notice.
            if (telemetryEvent != null && telemetryEvent.EventPriorityLevel <= eventVerbosityBar)
            {
                eventQueue.Add(queuedEvent);
            }
        }

        public void FlushCachedEvents()
        {
            // Switched off first, so later Send calls go straight out instead of into the list
            // being flushed.
            CacheEvents = false;

            foreach (var cachedEvent in cachedEvents)
            {
                // Skips AddMetadata, so ids and timestamps are those given when Send first cached
                // the event.
                sendEventWithPrewrittenMetadata(cachedEvent);
            }
            cachedEvents.Clear();
        }

        private void AddMetadata(IDictionary<string, object> data, DateTime timeStamp )
        {
            data["SessionId"] = sessionId;
            data["EventOrderedId"] = ++eventId;
            // Milliseconds with a literal +00:00 suffix, which matches because the timestamp was
            // converted to UTC.
            data["TimeStampUTC"] = timeStamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'+00:00'");
            data["Version"] = applicationVersion;
            // Callbacks run after the fixed keys and on every Send, so a callback keyed "Version"
            // replaces the built-in value.
            foreach (var metadata in MetadataCallbacks)
            {
                data[metadata.Key] = metadata.Value();
            }
        }
        private bool EventIsValidToSend(TelemetryEvent telemetryEvent)
        {
            if (telemetryEvent == null)
            {
                return false;
            }
            // Checks run in this order: null, server-only, name override, then level. An override
            // decides for the name outright, so true sends even above the bar and false blocks
            // even Quiet.
            if (telemetryEvent.IsServerOnlyEvent && ManagerOwner != "Server")
            {
                return false;
            }
            if (ConfigVerbosityOverride.ContainsKey(telemetryEvent.Name))
            {
                return ConfigVerbosityOverride[telemetryEvent.Name];
            }
            // Levels at or below the bar pass: with the bar at Normal (1), a Verbose (2) event is
            // dropped and a Quiet (0) one sent.
            if (telemetryEvent.EventPriorityLevel > EventVerbosityBar)
            {
                return false;
            }
            return true;
        }
        private void WriteLog(string message)
        {
            // Every registered logger, including Default, gets each message.
            foreach ( var logger in Loggers )
            {
                logger.Value(message);
            }
        }

        public static string RemoveRedundantGuidFromPlayerName(string playerName)
        {
            // Keeps the text before the first '{': "Player{1234}" gives "Player"; a name without
            // '{' is returned unchanged.
            if (!playerName.Contains("{"))
            {
                return playerName;
            }
            return playerName.Substring(0, playerName.IndexOf('{'));
        }
    }
}
