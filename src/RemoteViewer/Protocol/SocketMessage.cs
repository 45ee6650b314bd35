/*
 * Message envelope made of a context string and a free-form data payload, converted to and from
 * JSON with Newtonsoft.Json under the names "context" and "data".
 */
using System.Net.Sockets;
using Newtonsoft.Json;

namespace RemoteViewer.Protocol
{
    public class SocketMessage
    {
        [JsonProperty("context")]
        public string Context { get; set; }
        
        [JsonProperty("data")]
        public object Data { get; set; }

        public SocketMessage(string context, object data = null)
        {
            Context = context;
            Data = data;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static SocketMessage FromJson(string json)
        {
            try
            {
                // Any exception during parsing returns null, so callers must check for null rather
                // than catch.
                return JsonConvert.DeserializeObject<SocketMessage>(json);
            }
            catch
            {
                return null;
            }
        }
    }
}
