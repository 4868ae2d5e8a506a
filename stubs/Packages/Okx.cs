// Stand-in for OKX.Api, which is not served here. The REST client answers from a plain in-process
// stand-in exchange account, one per process and shared by every client: USDT equity from
// OKX_DEMO_EQUITY (else 10000), market orders that change their instrument's net position at once,
// limit orders that rest until they are cancelled under their own instrument id (a cancel that names
// another instrument is refused with "Order does not exist"). The ticker socket reads the local market feed.
// Only the members that okxWorker calls.
using OKX.Api.Account;
using OKX.Api.Common;
using OKX.Api.Public;
using OKX.Api.Trade;
using StandIn;

namespace OKX.Api.Common
{
    public class OkxError
    {
        public int Code { get; init; }
        public string Message { get; init; }
    }

    public class OkxRestApiResult<T>
    {
        public bool Success => Error == null;
        public T Data { get; init; }
        public OkxError? Error { get; init; }

        internal static OkxRestApiResult<T> Fail(int code, string message) =>
            new OkxRestApiResult<T> { Error = new OkxError { Code = code, Message = message } };
    }
}

namespace OKX.Api.Account
{
    public class OkxAccountBalance
    {
        public List<OkxAccountBalanceDetails> Details { get; init; }
    }

    public class OkxAccountBalanceDetails
    {
        public string Currency { get; init; }
        public decimal Equity { get; init; }
    }

    public class OkxAccountPosition
    {
        public string InstrumentId { get; init; }
        public OkxTradePositionSide PositionSide { get; init; }
        public decimal PositionsQuantity { get; init; }
    }
}

namespace OKX.Api.Public
{
    public class OkxPublicTicker
    {
        public string InstrumentId { get; init; }
        public DateTime Time { get; init; }
        public decimal LastPrice { get; init; }
    }
}

namespace OKX.Api.Trade
{
    public enum OkxTradeMode { Cross, Isolated, Cash }
    public enum OkxTradeOrderSide { Buy, Sell }
    public enum OkxTradePositionSide { Net, Long, Short }
    public enum OkxTradeOrderType { Market, Limit }

    public class OkxTradeOrderPlaceResponse
    {
        public long OrderId { get; init; }
    }
}

namespace OKX.Api
{
    public class OkxRestApiOptions
    {
        public bool DemoTradingService { get; set; }
    }

    public class OkxRestApiClient
    {
        internal bool HasCredentials;

        public OkxRestApiClient(OkxRestApiOptions options)
        {
            Public = new OkxPublicRestClient();
            Account = new OkxAccountRestClient(this);
            Trade = new OkxTradeRestClient(this);
        }

        public OkxPublicRestClient Public { get; }
        public OkxAccountRestClient Account { get; }
        public OkxTradeRestClient Trade { get; }

        public void SetApiCredentials(string apiKey, string apiSecret, string passPhrase)
        {
            HasCredentials = !string.IsNullOrEmpty(apiKey) && !string.IsNullOrEmpty(apiSecret);
        }

        internal OkxRestApiResult<T> Private<T>(Func<OkxRestApiResult<T>> call)
        {
            if (!HasCredentials) return OkxRestApiResult<T>.Fail(50103, "No API key was set.");
            lock (Exchange.Lock) return call();
        }
    }

    /// <summary>
    /// The stand-in exchange account: net position per instrument and the resting limit orders.
    /// </summary>
    internal static class Exchange
    {
        public static readonly object Lock = new object();
        public static readonly decimal Equity = decimal.Parse(Environment.GetEnvironmentVariable("OKX_DEMO_EQUITY") ?? "10000");
        public static readonly Dictionary<string, decimal> Positions = new Dictionary<string, decimal>();
        public static readonly Dictionary<long, string> RestingOrders = new Dictionary<long, string>();
        public static long LastOrderId = 0;
    }

    public class OkxPublicRestClient
    {
        public Task<OkxRestApiResult<DateTime>> GetServerTimeAsync() =>
            Task.FromResult(new OkxRestApiResult<DateTime> { Data = DateTime.UtcNow });
    }

    public class OkxAccountRestClient
    {
        readonly OkxRestApiClient _client;

        internal OkxAccountRestClient(OkxRestApiClient client) { _client = client; }

        public Task<OkxRestApiResult<OkxAccountBalance>> GetBalancesAsync() =>
            Task.FromResult(_client.Private(() => new OkxRestApiResult<OkxAccountBalance>
            {
                Data = new OkxAccountBalance { Details = new() { new OkxAccountBalanceDetails { Currency = "USDT", Equity = Exchange.Equity } } },
            }));

        public Task<OkxRestApiResult<IEnumerable<OkxAccountPosition>>> GetPositionsAsync() =>
            Task.FromResult(_client.Private(() => new OkxRestApiResult<IEnumerable<OkxAccountPosition>>
            {
                Data = Exchange.Positions.Where(p => p.Value != 0).Select(p => new OkxAccountPosition
                {
                    InstrumentId = p.Key, PositionSide = OkxTradePositionSide.Net, PositionsQuantity = p.Value,
                }).ToList(),
            }));
    }

    public class OkxTradeRestClient
    {
        readonly OkxRestApiClient _client;

        internal OkxTradeRestClient(OkxRestApiClient client) { _client = client; }

        public Task<OkxRestApiResult<OkxTradeOrderPlaceResponse>> PlaceOrderAsync(string instrumentId, OkxTradeMode tradeMode,
            OkxTradeOrderSide orderSide, OkxTradePositionSide positionSide, OkxTradeOrderType orderType, decimal size, decimal? price = null) =>
            Task.FromResult(_client.Private(() =>
            {
                if (size <= 0) return OkxRestApiResult<OkxTradeOrderPlaceResponse>.Fail(51000, "Parameter sz error");
                if (orderType == OkxTradeOrderType.Limit && !(price > 0))
                    return OkxRestApiResult<OkxTradeOrderPlaceResponse>.Fail(51000, "Parameter px error");

                long orderId = ++Exchange.LastOrderId;
                if (orderType == OkxTradeOrderType.Limit)
                    Exchange.RestingOrders[orderId] = instrumentId;
                else
                    Exchange.Positions[instrumentId] = Exchange.Positions.GetValueOrDefault(instrumentId)
                        + (orderSide == OkxTradeOrderSide.Buy ? size : -size);
                return new OkxRestApiResult<OkxTradeOrderPlaceResponse> { Data = new OkxTradeOrderPlaceResponse { OrderId = orderId } };
            }));

        public Task<OkxRestApiResult<OkxTradeOrderPlaceResponse>> CancelOrderAsync(string instrumentId, long orderId) =>
            Task.FromResult(_client.Private(() => Exchange.RestingOrders.GetValueOrDefault(orderId) == instrumentId && Exchange.RestingOrders.Remove(orderId)
                ? new OkxRestApiResult<OkxTradeOrderPlaceResponse> { Data = new OkxTradeOrderPlaceResponse { OrderId = orderId } }
                : OkxRestApiResult<OkxTradeOrderPlaceResponse>.Fail(51400, "Order does not exist")));
    }

    public class OkxWebSocketApiClient
    {
        internal readonly List<MarketFeed> Feeds = new List<MarketFeed>();

        public OkxWebSocketApiClient() { Public = new OkxPublicSocketClient(this); }

        public OkxPublicSocketClient Public { get; }

        /// <summary>
        /// Succeeds while a subscription's connection to the feed is open.
        /// </summary>
        public Task<OkxRestApiResult<bool>> PingAsync() => Task.FromResult(Feeds.Any(f => f.IsOpen)
            ? new OkxRestApiResult<bool> { Data = true }
            : OkxRestApiResult<bool>.Fail(50001, "Not connected"));

        public Task UnsubscribeAllAsync()
        {
            Feeds.ForEach(f => f.Dispose());
            Feeds.Clear();
            return Task.CompletedTask;
        }
    }

    public class OkxPublicSocketClient
    {
        readonly OkxWebSocketApiClient _client;

        internal OkxPublicSocketClient(OkxWebSocketApiClient client) { _client = client; }

        /// <summary>
        /// Hands on the feed's OKX ticker pushes for instrumentId:
        /// {"arg":{"channel":"tickers","instId":"BTC-USDT-SWAP"},"data":[{"instId":"BTC-USDT-SWAP","last":"43000.5","ts":"1766052000000"}]}
        /// </summary>
        public async Task<OkxRestApiResult<bool>> SubscribeToTickersAsync(Action<OkxPublicTicker> onData, string instrumentId)
        {
            try
            {
                _client.Feeds.Add(await MarketFeed.ConnectAsync(message =>
                {
                    if ((string)message["arg"]?["channel"] != "tickers" || (string)message["arg"]?["instId"] != instrumentId) return;
                    foreach (var data in message["data"]!)
                        onData(new OkxPublicTicker
                        {
                            InstrumentId = (string)data["instId"],
                            LastPrice = (decimal)data["last"]!,
                            Time = DateTimeOffset.FromUnixTimeMilliseconds((long)data["ts"]!).UtcDateTime,
                        });
                }));
                return new OkxRestApiResult<bool> { Data = true };
            }
            catch (Exception ex)
            {
                return OkxRestApiResult<bool>.Fail(50001, ex.Message);
            }
        }
    }
}
