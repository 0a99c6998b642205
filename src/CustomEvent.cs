/*
 * Telemetry event whose name is fixed at construction and whose data and priority come from the
 * caller; a null data argument gives a new empty dictionary.
 */
using System.Collections.Generic;

namespace LANNOLIX.Telemetry
{
    public class CustomEvent : TelemetryEvent
    {
        private readonly string name;

        public CustomEvent(string eventName, IDictionary<string, object> data = null,
            Verbosity priority = Verbosity.Verbose)
        {
            name = eventName;
            Data = data ?? new Dictionary<string, object>();
            EventPriorityLevel = priority;
        }
        /// <summary>
        /// Same as the first constructor but with priority before data, so a caller can set
        /// priority without passing data.
        /// </summary>
        public CustomEvent(string eventName, Verbosity priority, IDictionary<string, object> data = null ) {
            name = eventName;
            Data = data ?? new Dictionary<string, object>();
            EventPriorityLevel = priority;
        }
        public override string Name{ get{ return name; } }
    }
}
