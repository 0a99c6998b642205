/*
 * Custom event that the manager's queue can hold, with its fire and stay decisions supplied as
 * replaceable callbacks instead of overridden methods.
 */
using System.Collections.Generic;

namespace LANNOLIX.Telemetry
{
    public class CustomQueuedTelemetryEvent : CustomEvent, IQueuedTelemetryEvent
    {
        public delegate bool Determiner();

        /// <summary>
        /// By default it fires on the first Update and then leaves the queue, so it is sent once.
        /// </summary>
        public Determiner ShouldIFireNowCallback { get; set; } = () => true;
        public Determiner ShouldIStayInQueueAfterFiringCallback { get; set; } = () => false;

        public CustomQueuedTelemetryEvent(string eventName, IDictionary<string, object> data = null,
            Verbosity priority = Verbosity.Verbose) : base(eventName, data, priority)
        {
        }
        public CustomQueuedTelemetryEvent(string eventName, Verbosity priority, IDictionary<string, object> data = null ) : base( eventName, priority, data )
        {
        }

        public bool ShouldIFireNow()
        {
            // Runs the callback each time Update polls; assigning a new callback changes the
            // answer from then on.
            return ShouldIFireNowCallback();
        }

        public bool ShouldIStayInQueueAfterFiring()
        {
            return ShouldIStayInQueueAfterFiringCallback();
        }
    }
}
