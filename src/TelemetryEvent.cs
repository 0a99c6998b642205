using System.Collections.Generic;
using Newtonsoft.Json;

namespace LANNOLIX.Telemetry
{
    public abstract class TelemetryEvent
    {
        public TelemetryEvent()
        {
            Data = new Dictionary<string, object>();
        }

        /// <summary>
        /// Metadata keys such as SessionId and Version are written into this same dictionary when
        /// the event is sent.
        /// </summary>
        public IDictionary<string, object> Data { get; protected set; }

        [JsonIgnore] public Verbosity EventPriorityLevel { get; protected set; } = Verbosity.Verbose;

        public abstract string Name { get; }

        [JsonIgnore] public bool IsServerOnlyEvent { get; set; } = false;

        /// <summary>
        /// The caching path stores what this returns: an IRequireSpecialCachingEvent's
        /// CreateCachedEvent(), else the event itself, not a copy.
        /// </summary>
        public virtual TelemetryEvent GetCachableVersion()
        {
            return this is IRequireSpecialCachingEvent special ? special.CreateCachedEvent() : this;
        }
    }
}
