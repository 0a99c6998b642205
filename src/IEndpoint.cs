/*
 * Destination that receives each sent event's name and data dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LANNOLIX.Telemetry
{
    public interface IEndpoint
    {
        Task SendEvent(string eventName, IDictionary<string, object> data);
    }
}
