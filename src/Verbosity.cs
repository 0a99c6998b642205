/*
 * Ordered levels; an event passes when its level is at or below the bar.
 */
namespace LANNOLIX.Telemetry
{
    public enum Verbosity
    {
        Quiet = 0,
        Normal,
        Verbose
    }
}
