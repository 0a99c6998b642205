using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LANNOLIX.Telemetry.Tests
{
    /// <summary>
    /// A caller's endpoint: keeps a copy of every event it is handed.
    /// </summary>
    internal class RecordingEndpoint : IEndpoint
    {
        public List<(string Name, Dictionary<string, object> Data)> Events { get; } =
            new List<(string Name, Dictionary<string, object> Data)>();

        public IEnumerable<string> Names => Events.Select(e => e.Name);

        public Task SendEvent(string eventName, IDictionary<string, object> data)
        {
            Events.Add((eventName, new Dictionary<string, object>(data)));
            return Task.CompletedTask;
        }
    }
}
