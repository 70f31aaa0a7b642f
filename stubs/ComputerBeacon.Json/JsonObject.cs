// Stand-in for the ComputerBeacon.Json library, which no registry serves: only the JsonObject
// members IpBridgeWebRequest calls, handing the work on to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ComputerBeacon.Json
{
    public class JsonObject
    {
        private readonly JObject obj;

        public JsonObject()
        {
            obj = new JObject();
        }

        public JsonObject(string json)
        {
            obj = JObject.Parse(json);
        }

        public void Add(string name, object value)
        {
            obj.Add(name, JToken.FromObject(value));
        }

        /// <summary>The value stored under name, or null when the object has no such name.</summary>
        public object this[string name]
        {
            get
            {
                var token = obj[name];
                var value = token as JValue;
                return value != null ? value.Value : token;
            }
        }

        public override string ToString()
        {
            return obj.ToString(Formatting.None);
        }
    }
}
