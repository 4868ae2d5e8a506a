// Stand-in for Binance.Net with CryptoExchange.Net, which are not served here: a socket client that
// reads aggregated trades from the local market feed. Only the members that okxWorker calls.
using Binance.Net.Objects.Models.Spot.Socket;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Sockets;
using StandIn;

namespace CryptoExchange.Net.Objects
{
    public class Error
    {
        public int? Code { get; init; }
        public string Message { get; init; }
    }

    public class CallResult
    {
        public bool Success => Error == null;
        public Error? Error { get; init; }
    }
}

namespace CryptoExchange.Net.Sockets
{
    public class DataEvent<T>
    {
        public T Data { get; init; }
    }
}

namespace Binance.Net.Objects.Models.Spot.Socket
{
    public class BinanceStreamAggregatedTrade
    {
        public string Symbol { get; init; }
        public decimal Price { get; init; }
        public DateTime TradeTime { get; init; }
    }
}

namespace Binance.Net.Clients
{
    public class BinanceSocketClient : IDisposable
    {
        internal readonly List<MarketFeed> Feeds = new List<MarketFeed>();

        public BinanceSocketClient() { SpotStreams = new BinanceSocketClientSpotStreams(this); }

        public BinanceSocketClientSpotStreams SpotStreams { get; }

        public Task UnsubscribeAllAsync()
        {
            Feeds.ForEach(f => f.Dispose());
            Feeds.Clear();
            return Task.CompletedTask;
        }

        public void Dispose() => UnsubscribeAllAsync();
    }

    public class BinanceSocketClientSpotStreams
    {
        readonly BinanceSocketClient _client;

        internal BinanceSocketClientSpotStreams(BinanceSocketClient client) { _client = client; }

        /// <summary>
        /// Hands on the feed's trades of symbol: {"e":"aggTrade","s":"BTCUSDT","p":"43000.10","T":1766052000000}.
        /// Fails with an error when the feed can't be reached.
        /// </summary>
        public async Task<CallResult> SubscribeToAggregatedTradeUpdatesAsync(string symbol, Action<DataEvent<BinanceStreamAggregatedTrade>> onMessage)
        {
            try
            {
                _client.Feeds.Add(await MarketFeed.ConnectAsync(message =>
                {
                    if ((string)message["e"] != "aggTrade" || (string)message["s"] != symbol) return;
                    onMessage(new DataEvent<BinanceStreamAggregatedTrade>
                    {
                        Data = new BinanceStreamAggregatedTrade
                        {
                            Symbol = symbol,
                            Price = (decimal)message["p"]!,
                            TradeTime = DateTimeOffset.FromUnixTimeMilliseconds((long)message["T"]!).UtcDateTime,
                        },
                    });
                }));
                return new CallResult();
            }
            catch (Exception ex)
            {
                return new CallResult { Error = new Error { Message = ex.Message } };
            }
        }
    }
}
