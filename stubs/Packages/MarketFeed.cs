// Part of the stand-ins for OKX.Api and Binance.Net: a connection to the local market feed
// (ws://localhost:6789, or the address in MARKET_FEED) that hands every JSON message to a handler.
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    internal class MarketFeed : IDisposable
    {
        readonly ClientWebSocket _socket = new ClientWebSocket();
        readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public bool IsOpen => _socket.State == WebSocketState.Open;

        /// <summary>
        /// Throws when the feed can't be reached.
        /// </summary>
        public static async Task<MarketFeed> ConnectAsync(Action<JObject> onMessage)
        {
            var feed = new MarketFeed();
            var uri = new Uri(Environment.GetEnvironmentVariable("MARKET_FEED") ?? "ws://localhost:6789");
            await feed._socket.ConnectAsync(uri, feed._stop.Token);
            _ = Task.Run(() => feed.ReadAsync(onMessage));
            return feed;
        }

        async Task ReadAsync(Action<JObject> onMessage)
        {
            var buffer = new byte[8192];
            try
            {
                while (true)
                {
                    var text = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _socket.ReceiveAsync(buffer, _stop.Token);
                        text.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close) return;

                    JObject message;
                    try { message = JObject.Parse(Encoding.UTF8.GetString(text.ToArray())); }
                    catch (JsonException) { continue; }
                    onMessage(message);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _socket.Dispose();
        }
    }
}
