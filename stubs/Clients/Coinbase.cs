// Stand-in for the parts of Coinbase.Pro that arxWorker calls (the package is not served here): reading a
// ticker message of the Coinbase BTC-USD relay. Own code, written from the callers in src/.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Coinbase.Pro.Models;

namespace Coinbase.Pro
{
    // src/ names this namespace only; a namespace is seen by other assemblies through a type in it.
    internal static class Namespace
    {
    }
}

namespace Coinbase.Pro.Models
{
    public class TickerEvent
    {
        public DateTimeOffset Time { get; set; }
        public decimal Price { get; set; }
    }
}

namespace Coinbase.Pro.WebSockets
{
    public static class WebSocketHelper
    {
        /// <summary>A ticker message gives a TickerEvent; any other message gives false.</summary>
        public static bool TryParse(string json, out object obj)
        {
            obj = null;
            try
            {
                var message = JObject.Parse(json);
                if ((string)message["type"] == "ticker")
                    obj = message.ToObject<TickerEvent>();
            }
            catch (JsonException)
            {
            }
            return obj != null;
        }
    }
}
