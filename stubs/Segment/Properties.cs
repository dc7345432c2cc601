// Stand-in for Segmentio.Model.Properties (Segment analytics client, not available here): the properties of a
// tracked event, a plain dictionary.
using System.Collections.Generic;

namespace Segmentio.Model
{
    public class Properties : Dictionary<string, object>
    {
        public Properties Put(string key, object value)
        {
            this[key] = value;
            return this;
        }
    }
}
