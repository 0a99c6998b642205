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
        /// CreateCachedEvent(), else a copy with its own Data, so sending the same event again
        /// does not overwrite the metadata of the one already cached.
        /// </summary>
        public virtual TelemetryEvent GetCachableVersion()
        {
            if (this is IRequireSpecialCachingEvent special)
            {
                return special.CreateCachedEvent();
            }
            var copy = (TelemetryEvent)MemberwiseClone();
            copy.Data = new Dictionary<string, object>(Data);
            return copy;
        }
    }
}
