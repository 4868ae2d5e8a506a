// Stand-in for Coinbase.Pro, which is not served here: parsing of the ticker messages that the local
// Coinbase relay sends. Only the members that okxWorker calls.
using System.Globalization;
using Coinbase.Pro.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Coinbase.Pro.Models
{
    public class TickerEvent
    {
        public decimal Price { get; init; }
        public DateTimeOffset Time { get; init; }
    }
}

namespace Coinbase.Pro.WebSockets
{
    public static class WebSocketHelper
    {
        /// <summary>
        /// {"type":"ticker","product_id":"BTC-USD","price":"43010.12","time":"2026-12-18T10:00:00.123Z"}
        /// gives a TickerEvent; text that doesn't parse as a ticker gives false.
        /// </summary>
        public static bool TryParse(string json, out object wsEvent)
        {
            wsEvent = null;
            try
            {
                var message = JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                if ((string)message?["type"] != "ticker") return false;
                wsEvent = new TickerEvent
                {
                    Price = (decimal)message["price"]!,
                    Time = DateTimeOffset.Parse((string)message["time"]!, CultureInfo.InvariantCulture),
                };
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
