/*
 * Lets an event choose the object cached in place of its copy.
 */
namespace LANNOLIX.Telemetry
{
    public interface IRequireSpecialCachingEvent
    {
        TelemetryEvent CreateCachedEvent();
    }
}
