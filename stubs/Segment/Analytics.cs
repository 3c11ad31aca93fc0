// Stand-in for the Segment analytics client (not served; an analytics service is not rebuilt):
// keeps the events in memory and writes them to the debug log, sends nothing.
using System.Collections.Generic;
using System.Diagnostics;
using Segment.Model;

namespace Segment
{
    public static class Analytics
    {
        public static Client Client { get; private set; }

        public static void Initialize(string writeKey)
        {
            Client = new Client(writeKey);
        }
    }

    public class Client
    {
        public string WriteKey { get; }
        public List<KeyValuePair<string, IDictionary<string, object>>> Events { get; } = new List<KeyValuePair<string, IDictionary<string, object>>>();

        public Client(string writeKey)
        {
            WriteKey = writeKey;
        }

        public void Track(string userId, string eventName, IDictionary<string, object> properties)
        {
            lock (Events) Events.Add(new KeyValuePair<string, IDictionary<string, object>>(eventName, properties));
            Debug.WriteLine($"Segment track {userId} {eventName}");
        }

        public void Identify(string userId, Traits traits)
        {
            lock (Events) Events.Add(new KeyValuePair<string, IDictionary<string, object>>("identify", traits));
            Debug.WriteLine($"Segment identify {userId}");
        }
    }
}

namespace Segment.Model
{
    public class Traits : Dictionary<string, object> { }
}
