using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace HydraShared
{
    /// <summary>
    /// A settings object whose fields are set by the client. Fields without a property of their
    /// own are kept in Values, so a posted section is stored and returned whole by both Newtonsoft
    /// and System.Text.Json.
    /// </summary>
    public class JsonSection
    {
        [Newtonsoft.Json.JsonExtensionData]
        [System.Text.Json.Serialization.JsonExtensionData]
        public Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>();

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            foreach (var key in Values.Keys.ToList())
            {
                if (Values[key] is JToken token) Values[key] = Plain(token);
            }
        }

        static object Plain(JToken token)
        {
            return token switch
            {
                JObject o => o.Properties().ToDictionary(p => p.Name, p => Plain(p.Value)),
                JArray a => a.Select(Plain).ToList(),
                JValue v => v.Value,
                _ => null
            };
        }
    }
}
