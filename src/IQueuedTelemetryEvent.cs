/*
 * Event kept in the manager's queue and polled on every Update.
 */
namespace LANNOLIX.Telemetry
{
    public interface IQueuedTelemetryEvent
    {
        bool ShouldIFireNow();
        bool ShouldIStayInQueueAfterFiring();
    }
}
