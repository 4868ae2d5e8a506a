/*
 * Connects a trading agent to OKX perpetual swaps: it logs in with up to five attempts, subscribes
 * to live prices, and reports USDT equity and open positions. OKX tickers and Binance spot trades
 * become QuoteEntry objects that are passed to 執行報價. When the premium index is on, Binance BTCUSDT
 * trades and Coinbase tickers read from a local WebSocket are paired by second of day into
 * "PINDEX" entries, using one static lock and a shared dictionary. Orders go out as cross-margin,
 * net-position swap orders with limited retries; failures are logged and sent to the monitor and
 * ClsUtil.TeleString. Logout unsubscribes from OKX, then Binance, then Coinbase.
 */
using System.Diagnostics;

using Coinbase.Pro.Models;
using Coinbase.Pro.WebSockets;

using Binance.Net.Clients;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Spot.Socket;

using OKX.Api;
using OKX.Api.Account;
using OKX.Api.Public;
using OKX.Api.Trade;
using OKX.Api.Common;

using BigQuote = System.Collections.Generic.Dictionary<string, calbeTia.QuoteEntry>;

namespace calbeTia
{
    /// <summary>
    /// Each instance owns its REST client, OKX socket, Binance socket and Coinbase socket; the last
    /// two are replaced during login attempts and reconnects.
    /// </summary>
    public class ClsBrokerOkx : ClsBroker
    {
        /// <summary>
        /// Static, so it is shared by every instance; it serialises the Binance and Coinbase index
        /// handlers' lookups and updates of _dictQuote.
        /// </summary>
        private static readonly object _index_lock = new object();
        /// <summary>
        /// Number of failed login attempts in the current DoLogin run; DoLoginKern reads it to word
        /// its retry message.
        /// </summary>
        private int _retried = 0;
        private OkxRestApiClient _api;
        private OkxWebSocketApiClient _socket;
        private bool _testnet;
        const string _passPhase = "YOUR_OKX_PASSPHRASE";
        private BinanceSocketClient _socketBinance;
        private WebSocket4Net.WebSocket _socketCoinbase;
        /// <summary>
        /// Set true only by CoinbaseIndexHandler when a ticker arrives; this is how
        /// DoCoinbaseConnect learns that an attempt worked.
        /// </summary>
        private bool _coinbaseConnnectedSuccess = false;
        /// <summary>
        /// True while DoCoinbaseConnect runs, so error and close events that arrive mid-reconnect
        /// return at once instead of starting a second loop.
        /// </summary>
        private bool _coinbaseConnnecting = false;
        /// <summary>
        /// True when DoUnsubscribeCoinbase is closing the socket on purpose; CoinbaseCloseHandler
        /// reconnects only while it is false.
        /// </summary>
        private bool _canCloseCoinbase;
        private string _listenKey;

        /// <summary>
        /// Minute of day (hour*60+minute, 0 to 1439) of the last emitted premium index, or -1
        /// before any tick. Pairing only happens in a minute different from this one, so at most
        /// one index is emitted per minute.
        /// </summary>
        private int _quoted_ts = -1;
        /// <summary>
        /// Second of day (0 to 86399) of the last Binance index trade handled; later trades in the
        /// same second are dropped, so only the first trade of each second is used.
        /// </summary>
        private int _last_binance = -1;
        /// <summary>
        /// Same per-second dedupe for Coinbase tickers.
        /// </summary>
        private int _last_coinbase = -1;

        /// <summary>
        /// Half-pairs waiting for the other source, keyed "B"+second for Binance prices and
        /// "C"+second for Coinbase prices; the whole dictionary is cleared whenever a pair
        /// completes.
        /// </summary>
        private BigQuote _dictQuote = new BigQuote();

        /// <summary>
        /// When testnet is true the REST client targets OKX demo trading. Credentials are the
        /// account key and secret plus the class passphrase constant; the socket client gets no
        /// credentials and is used only for the public ticker channel.
        /// </summary>
        public ClsBrokerOkx(ClsAgent agent, ClsAccount account, bool testnet) : base(agent, account)
        {
            _testnet = testnet;
            _socket = new OkxWebSocketApiClient();
            _api = new OkxRestApiClient(new OkxRestApiOptions() {  DemoTradingService = testnet });
            _api.SetApiCredentials(account.APIKey, account.Secret, _passPhase);
        }

        public void AddServerInfo(string msg)
        {
            Global.AddInfo(msg);
        }

        /// <summary>
        /// Makes at most five DoLoginKern attempts, waiting a random 15 to 20 seconds before each
        /// retry (NextDouble in [0,1) times 5, plus 15). If all fail, it logs and calls
        /// Program.ProgramExit(-1); the false return is reached only if that call returns.
        /// </summary>
        public override async Task<bool> DoLogin()
        {
            bool succ = false;
            _retried = 0;
            while (!succ && _retried < 5)
            {
                if (_retried > 0)
                {
                    double wait_sec = new Random().NextDouble() * 5 + 15;
                    string msg = $"Wait {wait_sec.ToString("0.000")} seconds to retry login again.";
                    AddServerInfo(msg);
                    await Task.Delay((int)(1000 * wait_sec));
                }
                succ = await DoLoginKern();
                if (!succ) _retried++;
            }
            if (!succ)
            {
                Global.AddInfo("Failed to login for 5 times. Exit it.");
                Program.ProgramExit(-1);
            }
            return succ;
        }
        /// <summary>
        /// One login attempt: read the server clock, subscribe to prices, then print account info.
        /// Any exception in these steps is logged and becomes false so DoLogin can retry. Each
        /// attempt creates a new BinanceSocketClient, replacing the previous one.
        /// </summary>
        private async Task<bool> DoLoginKern()
        {
            _socketBinance = new BinanceSocketClient();

            // _retried holds the failures so far, so the attempt number is one more: 1 gives
            // "second", 2 "third", 3 "4th", 4 "5th".
            if (_retried > 0)
            {
                string xtimes = "second";
                switch (_retried)
                {
                    case 1: xtimes = "second"; break;
                    case 2: xtimes = "third"; break;
                    default: xtimes = $"{_retried + 1}th"; break;
                }
                string msg = $"Retry login for {xtimes} time.";
                AddServerInfo(msg);
            }

            try
            {
                DateTime serverTime = await apiServerTime();
                // Local clock minus server clock, in seconds; a positive value means the local
                // clock is ahead.
                double timelap = (DateTime.Now - serverTime.ToLocalTime()).TotalSeconds;
                AddServerInfo($"Connect successfully. [timelap={timelap}s]");
            }
            catch (Exception ex)
            {
                AddServerInfo("Connect failed. Exception: " + ex.Message);
                return false;
            }

            try
            {
                await DoSubscribeProducts();
                await PrintOkxInfo();
                AddServerInfo("LOGIN successfully.");
            }
            catch (Exception ex)
            {
                string msg = "LOGIN failed. Exception: " + ex.Message;
                AddServerInfo(msg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The OKX and Binance steps log and swallow their own failures, so the success line is
        /// logged even when they give up.
        /// </summary>
        public override async Task DoLogout()
        {
            await DoUnsubscribeProducts();
            AddServerInfo("LOGOUT successfully.");
        }

        /// <summary>
        /// Pings only the OKX WebSocket; the Binance and Coinbase sockets are not pinged here.
        /// </summary>
        public override async Task DoKeepAlive() { await _socket.PingAsync(); }

        /// <summary>
        /// Logs USDT equity and every open position. A failed balance call is skipped silently,
        /// while a failed positions call logs its error message.
        /// </summary>
        private async Task PrintOkxInfo()
        {
            Global.AddInfo($"OKX: ");
            // Balance
            {
                var result = await _api.Account.GetBalancesAsync();
                if (result.Success)
                {
                    foreach (OkxAccountBalanceDetails item in result.Data.Details) {
                        // Only the USDT entry is printed, and the loop stops at the first match.
                        if (item.Currency == "USDT") {
                            AddServerInfo($"  TotalBalance = {item.Equity}"); break;
                        }
                    }
                }
            }
            // Positions
            Global.AddInfo("  Positions: ");
            {
                var result = await _api.Account.GetPositionsAsync();
                if (result.Success)
                {
                    foreach(var item in result.Data) {
                        AddServerInfo($"    {item.InstrumentId} = ({item.PositionSide}) {item.PositionsQuantity}");
                    }
                } else
                    Global.AddInfo("Error: " + result.Error.Message);
            }
        }
        /// <summary>
        /// Turns a failed call result into an exception whose text names the method from stack
        /// frame 1, followed by the error message, or an empty string when err is null.
        /// </summary>
        public void ValidateInfo(bool succ, CryptoExchange.Net.Objects.Error err)
        {
            if (!succ)
            {
                StackTrace st = new StackTrace();
                StackFrame sf = st.GetFrame(1);
                var mb = sf.GetMethod();
                string errmsg = err?.Message ?? "";
                throw new Exception($"{mb} Exception: {errmsg}");
            }
        }

        /// <summary>
        /// Returns the server time; API errors are turned into exceptions, logged, and rethrown to
        /// the caller, like the balance and position helpers below.
        /// </summary>
        public async Task<DateTime> apiServerTime()
        {
            try
            {
                var info = await _api.Public.GetServerTimeAsync();
                if (info.Success) return info.Data;
                throw new Exception(info.Error.Message);
            } catch(Exception ex) {
                Global.AddInfo("API apiServerTime failed. Exception: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Returns the balance data; API errors are turned into exceptions, logged, and rethrown to
        /// the caller.
        /// </summary>
        public async Task<OkxAccountBalance> apiAccountBalance()
        {
            try
            {
                var info = await _api.Account.GetBalancesAsync();
                if (info.Success) return info.Data;
                throw new Exception(info.Error.Message);
            } catch(Exception ex)
            {
                Global.AddInfo("API GetAccountBalance failed. Exception: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Same pattern as apiAccountBalance, for the open positions list.
        /// </summary>
        public async Task<IEnumerable<OkxAccountPosition>> apiAccountPosition()
        {
            try
            {
                var info = await _api.Account.GetPositionsAsync();
                if (info.Success) return info.Data;
                throw new Exception(info.Error.Message);
            } catch(Exception ex)
            {
                Global.AddInfo("API GetAccountPositions failed. Exception: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Maps an OKX ticker to a QuoteEntry using its last traded price and time, then passes it
        /// to 執行報價.
        /// </summary>
        private void quoteHandler(OkxPublicTicker ticker)
        {
            var clsq = new QuoteEntry();
            clsq.symbol = ticker.InstrumentId;
            clsq.timestamp = ticker.Time;
            clsq.price = ticker.LastPrice;
            執行報價(clsq);
        }

        /// <summary>
        /// Same mapping for a Binance aggregated trade, using the trade price and trade time.
        /// </summary>
        private void AggregateTradeHandler(CryptoExchange.Net.Sockets.DataEvent<BinanceStreamAggregatedTrade> data)
        {
            var clsq = new QuoteEntry();
            clsq.symbol = data.Data.Symbol;
            clsq.timestamp = data.Data.TradeTime;
            clsq.price = data.Data.Price;
            執行報價(clsq);
        }

        /// <summary>
        /// A six-character Global.tradeCoin is split into two three-character coins, each paired
        /// with Global.baseCoin as a Binance spot symbol: "ETHBTC" with "USDT" gives "ETHUSDT" and
        /// "BTCUSDT". Any other length becomes one OKX swap, so "BTC" gives "BTC-USDT-SWAP".
        /// Global.quoteSymbols is set only after those subscriptions return.
        /// </summary>
        private async Task DoSubscribeProducts()
        {
            AddServerInfo("BaseCoin = " + Global.account.BaseCoin);
            if (Global.tradeCoin.Length == 6)
            {
                string sym1 = Global.tradeCoin.Substring(0, 3) + Global.baseCoin;
                string sym2 = Global.tradeCoin.Substring(3, 3) + Global.baseCoin;
                await DoSubscribeSpotSymbol(sym1);
                await DoSubscribeSpotSymbol(sym2);
                Global.quoteSymbols = new string[] { sym1, sym2 };
            }
            else
            {
                string sym1 = Global.tradeCoin + "-" + Global.baseCoin + "-SWAP";
                await DoSubscribeOkxSymbol(sym1);
                Global.quoteSymbols = new string[] { sym1 };
                // The premium index is built only in the swap branch, from Binance BTCUSDT trades
                // and the Coinbase feed.
                if (Global.premiumIndex)
                {
                    await DoSubscribeBinanceIndex("BTC");
                    await DoCoinbaseConnect();
                }
            }
        }

        /// <summary>
        /// Subscribes to the OKX ticker channel; every update reaches quoteHandler.
        /// </summary>
        private async Task DoSubscribeOkxSymbol(string symbol)
        {
            await _socket.Public.SubscribeToTickersAsync(quoteHandler, symbol);
            AddServerInfo($"Futures {symbol} is registered.");
        }
        /// <summary>
        /// A failed subscription throws through ValidateInfo, and DoLoginKern counts that as a
        /// failed login.
        /// </summary>
        private async Task DoSubscribeSpotSymbol(string symbol)
        {
            var info = await _socketBinance.SpotStreams.SubscribeToAggregatedTradeUpdatesAsync(symbol, AggregateTradeHandler);
            ValidateInfo(info.Success, info.Error);
            AddServerInfo($"Spot {symbol} is registered.");
        }
        /// <summary>
        /// Same subscription as DoSubscribeSpotSymbol, but the trades go to BinanceIndexHandler,
        /// which pairs them with Coinbase prices instead of quoting them directly.
        /// </summary>
        private async Task DoSubscribeBinanceIndex(string sym) {
            string symbol = sym + "USDT";
            var info = await _socketBinance.SpotStreams.SubscribeToAggregatedTradeUpdatesAsync(symbol, BinanceIndexHandler);
            ValidateInfo(info.Success, info.Error);
            AddServerInfo($"Binance Index {symbol} is registered.");
        }

        private async Task DoUnsubscribeProducts()
        {
            await DoUnsubscribeOkx();
            await DoUnsubscribeBinance();
            await DoUnsubscribeCoinbase();
        }

        /// <summary>
        /// Tries UnsubscribeAllAsync up to five times, about one second apart. Each failure is
        /// logged and sent to the monitor; the fifth also goes to ClsUtil.TeleString, and the
        /// method then gives up without throwing.
        /// </summary>
        private async Task DoUnsubscribeOkx() {
            int retry = 0;
            while (true) {
                try {
                    await _socket.UnsubscribeAllAsync();
                    AddServerInfo($"All symbols are unregistered.");
                    break;
                } catch (Exception ex) {
                    retry += 1;
                    string msg = $"DoUnsubscribeProducts exeception: " + ex.Message;
                    if (retry < 5) {
                        msg += $" -- retry {retry}";
                        AddServerInfo(msg);
                        _ = Global.monitor.SendMessage(msg);
                        await Task.Delay(1001);
                    } else {
                        AddServerInfo(msg);
                        _ = Global.monitor.SendMessage(msg);
                        _ = ClsUtil.TeleString(msg);
                        break;
                    }
                } //End Of try
            }
        }
        /// <summary>
        /// Same retry pattern for Binance. On success the client is disposed and set to null, and
        /// the loop does nothing when it is already null.
        /// </summary>
        private async Task DoUnsubscribeBinance()
        {
            int retry = 0;
            while (_socketBinance != null)
            {
                try
                {
                    await _socketBinance.UnsubscribeAllAsync();
                    _socketBinance.Dispose();
                    _socketBinance = null;
                    AddServerInfo($"Binance symbols are unregistered.");
                    break;
                }
                catch (Exception ex)
                {
                    retry += 1;
                    string msg = $"DoUnsubscribeProducts exeception: " + ex.Message;
                    if (retry < 5)
                    {
                        msg += $" -- retry {retry}";
                        AddServerInfo(msg);
                        _ = Global.monitor.SendMessage(msg);
                        await Task.Delay(1001);
                    } else
                    {
                        AddServerInfo(msg);
                        _ = Global.monitor.SendMessage(msg);
                        _ = ClsUtil.TeleString(msg);
                        break;
                    }
                } //End Of try
            }
        }

        /// <summary>
        /// Opens a socket only when none exists. It wires the message, error and close handlers,
        /// then clears _canCloseCoinbase so that a later drop triggers a reconnect. The
        /// "registered" line does not confirm data; DoCoinbaseConnect waits for
        /// CoinbaseIndexHandler to set _coinbaseConnnectedSuccess.
        /// </summary>
        private async Task DoSubscribeCoinbaseIndex(string sym) {
            if (_socketCoinbase == null) {
                string url = "ws://localhost:6789";
                _socketCoinbase = new WebSocket4Net.WebSocket(url, "");
                _socketCoinbase.MessageReceived += CoinbaseIndexHandler;
                _socketCoinbase.Error += CoinbaseErrorHandler;
                _socketCoinbase.Closed += CoinbaseCloseHandler;
                _canCloseCoinbase = false;
                _socketCoinbase.Open();
                await Task.Delay(0);
                AddServerInfo("Coinbase Index BTC-USD is registered.");
            }
        }
        /// <summary>
        /// Reconnects only for closes that DoUnsubscribeCoinbase did not start.
        /// </summary>
        private async void CoinbaseCloseHandler(object sender, EventArgs e) {
            AddServerInfo($"Coinbse closed with canclose={_canCloseCoinbase}");
            if (!_canCloseCoinbase)
                await DoCoinbaseConnect();
        }
        /// <summary>
        /// Every socket error starts a reconnect; if a reconnect loop is already running,
        /// DoCoinbaseConnect returns at once.
        /// </summary>
        private async void CoinbaseErrorHandler(object sender, SuperSocket.ClientEngine.ErrorEventArgs e) {
            AddServerInfo($"Coinbse error with msg={e.Exception}");
            AddServerInfo($"Try to run 'python CoinbaseSocket.py' locally first.");
            await DoCoinbaseConnect();
        }
        /// <summary>
        /// Up to ten attempts. Each attempt closes any old socket, waits 5 s, opens a new one, then
        /// waits 10 s for a ticker, so a full failure takes about 150 s. The flag is reset in
        /// finally so that an exception cannot block later reconnects.
        /// </summary>
        public override async Task DoCoinbaseConnect() {
            if (_coinbaseConnnecting) return;
            try {
                _coinbaseConnnecting = true;
                _coinbaseConnnectedSuccess = false;
                int tryCount = 0;
                while(!_coinbaseConnnectedSuccess && tryCount < 10) {
                    tryCount += 1;
                    await _CoinbaseConnectImp();
                    await Task.Delay(10000);
                }
                if (!_coinbaseConnnectedSuccess) {
                    AddServerInfo($"Failed to connnect coinbase server with {tryCount} times.");
                }
            } finally {
                _coinbaseConnnecting = false;
            }
        }
        /// <summary>
        /// The old socket is closed before the 5 s pause, and the new one is opened after it.
        /// </summary>
        private async Task _CoinbaseConnectImp() {
            await DoUnsubscribeCoinbase();
            await Task.Delay(5000);
            await DoSubscribeCoinbaseIndex("BTC");
        }
        /// <summary>
        /// Sets _canCloseCoinbase before Dispose so that the resulting close event counts as
        /// intended and does not trigger a reconnect.
        /// </summary>
        private async Task DoUnsubscribeCoinbase()
        {
            if (_socketCoinbase != null) {
                _canCloseCoinbase = true;
                _socketCoinbase.Dispose();
                _socketCoinbase = null;
                AddServerInfo($"Coinbase symbols are unregistered.");
                await Task.Delay(0);
            }
        }
        /// <summary>
        /// Pairs the first Binance trade of each second with a Coinbase ticker from the same second
        /// of day. Example: a trade at 10:15:07 gives minuteOfDay=615 and secondOfDay=36907. If
        /// "C36907" is waiting, that entry takes this price in price, keeps its Coinbase price2 and
        /// timestamp, and is emitted; the dictionary is then cleared and _quoted_ts set to 615.
        /// Otherwise a new PINDEX entry holding only price is stored under "B36907".
        /// </summary>
        private void BinanceIndexHandler(CryptoExchange.Net.Sockets.DataEvent<BinanceStreamAggregatedTrade> data) {
            DateTime ts = data.Data.TradeTime;
            int minuteOfDay = ts.Hour * 60 + ts.Minute;
            int secondOfDay = minuteOfDay * 60 + ts.Second;
            if (secondOfDay == _last_binance) return;
            _last_binance = secondOfDay;
            // Nothing is paired in the minute of the first tick or in the minute of the last
            // emitted index.
            if (_quoted_ts == -1 || _quoted_ts == minuteOfDay) {
                _quoted_ts = minuteOfDay;
            } else {
                QuoteEntry? clsq = null;
                bool bQuote = false;
                lock(_index_lock) {
                    var key_binance = $"B{secondOfDay}";
                    var key_coinbase = $"C{secondOfDay}";
                    if (_dictQuote.ContainsKey(key_coinbase)) {
                        clsq = _dictQuote[key_coinbase];
                        clsq.price = data.Data.Price;
                        _dictQuote.Clear();
                        _quoted_ts = minuteOfDay;
                        bQuote = true;
                    } else {
                        clsq = new QuoteEntry();
                        clsq.symbol = "PINDEX";
                        clsq.timestamp = ts;
                        clsq.price = data.Data.Price;
                        _dictQuote[key_binance] = clsq;
                    }
                }  // End of lock
                // 執行報價 runs after the lock has been released.
                if (bQuote) 執行報價(clsq!);
            }
        }
        /// <summary>
        /// Mirror of BinanceIndexHandler for Coinbase: messages that fail to parse or are not
        /// TickerEvent are ignored. Otherwise the price is stored in price2 under "C"+second, or
        /// completes a waiting "B"+second entry. A completed entry keeps the timestamp of whichever
        /// side arrived first.
        /// </summary>
        private void CoinbaseIndexHandler(object sender, WebSocket4Net.MessageReceivedEventArgs e) {
            if (WebSocketHelper.TryParse(e.Message, out var wsEvent)) {
                if (wsEvent is TickerEvent tick) {
                    // Any ticker counts as a working connection, even one later dropped as a
                    // duplicate second.
                    _coinbaseConnnectedSuccess = true;
                    var ts = tick.Time.DateTime;
                    int minuteOfDay = ts.Hour * 60 + ts.Minute;
                    int secondOfDay = minuteOfDay * 60 + ts.Second;
                    if (secondOfDay == _last_coinbase) return;
                    _last_coinbase = secondOfDay;
                    if (_quoted_ts == -1 || _quoted_ts == minuteOfDay) {
                        _quoted_ts = minuteOfDay;
                        return;
                    }
                    QuoteEntry? clsq = null;
                    bool bQuote = false;
                    lock (_index_lock) {
                        var key_binance = $"B{secondOfDay}";
                        var key_coinbase = $"C{secondOfDay}";
                        if (_dictQuote.ContainsKey(key_binance)) {
                            clsq = _dictQuote[key_binance];
                            clsq.price2 = tick.Price;
                            _dictQuote.Clear();
                            _quoted_ts = minuteOfDay;
                            bQuote = true;
                        } else {
                            clsq = new QuoteEntry();
                            clsq.symbol = "PINDEX";
                            clsq.timestamp = ts;
                            clsq.price2 = tick.Price;
                            _dictQuote[key_coinbase] = clsq;
                        }
                    } // End of lock
                    if (bQuote) 執行報價(clsq!);
                }
            }
        }

        /// <summary>
        /// Places a cross-margin market order on the coin-basecoin SWAP: it buys for a positive qty
        /// and sells for a negative one, and zero returns "" without a call. The size is floored to
        /// whole Global.unitSize units, so qty -0.25 with unitSize 0.1 gives a sell of 2.
        /// </summary>
        public override async Task<string> DoMarketOrder(ClsOrder order)
        {
            if (order.qty == 0) return "";
            string coin = order.coin;
            string basecoin = order.basecoin;
            string symbol = coin + "-" + basecoin + "-SWAP";
            var bs = (order.qty > 0) ? OkxTradeOrderSide.Buy : OkxTradeOrderSide.Sell;
            decimal qty = Math.Abs(order.qty);
            qty = Math.Floor(qty / Global.unitSize);
            try
            {
                int retried = 0;
                while(true)
                {
                    var result = await _api.Trade.PlaceOrderAsync(symbol, OkxTradeMode.Cross, bs, OkxTradePositionSide.Net, OkxTradeOrderType.Market, qty);
                    if (result.Success)
                    {
                        AddServerInfo($"Order status: {result.Data.OrderId}");
                        return result.Data.OrderId.ToString();
                    } else {
                        // Only the exact text "Operation failed." is retried, for five attempts in
                        // all with 200 ms between them. Other errors, and the fifth failure, throw
                        // to the catch below.
                        if (result.Error.Message == "Operation failed.") {
                            retried += 1;
                            if (retried < 5) {
                                await Global.monitor.SendMessage($"DoMarketOrder retry {retried}. {result.Error.Message}");
                                await Task.Delay(200);
                                continue;
                            }
                        }
                        throw new Exception($"code={result.Error.Code}, {result.Error.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged, sent to the monitor and to ClsUtil.TeleString without
                // awaiting, and returned to the caller as an empty order id.
                string msg = "DoMarketOrder exception: " + ex.Message;
                AddServerInfo(msg);
                _ = Global.monitor.SendMessage(msg);
                _ = ClsUtil.TeleString(msg);
                return "";
            }
        }
        /// <summary>
        /// Limit counterpart of DoMarketOrder. The size is scaled and floored instead of divided by
        /// Global.unitSize: the scale is 10 for ETH on the live service and 100 otherwise, so 0.037
        /// BTC gives floor(3.7) = 3. The price is passed unchanged.
        /// </summary>
        public override async Task<string> DoLimitOrder(ClsOrder order) {
            if (order.qty == 0) return "";
            string coin = order.coin;
            string basecoin = order.basecoin;
            string symbol = coin + "-" + basecoin + "-SWAP";
            var bs = (order.qty > 0) ? OkxTradeOrderSide.Buy : OkxTradeOrderSide.Sell;
            decimal qty = Math.Abs(order.qty);
            decimal price = order.price;
            decimal scale = (coin == "ETH" && !_testnet) ? 10 : 100;
            qty = Math.Floor(qty * scale);
            try {
                int retried = 0;
                while(true) {
                    var result = await _api.Trade.PlaceOrderAsync(symbol, OkxTradeMode.Cross, bs, OkxTradePositionSide.Net, OkxTradeOrderType.Limit, qty, price);
                    if (result.Success) {
                        AddServerInfo($"Order status: {result.Data.OrderId}");
                        return result.Data.OrderId.ToString();
                    } else {
                        // Same retry rule as DoMarketOrder: five attempts for "Operation failed.",
                        // 200 ms apart.
                        if (result.Error.Message == "Operation failed.") {
                            retried += 1;
                            if (retried < 5) {
                                await Global.monitor.SendMessage($"DoMarketOrder retry {retried}. {result.Error.Message}");
                                await Task.Delay(200);
                                continue;
                            }
                        }
                        throw new Exception($"code={result.Error.Code}, {result.Error.Message}");
                    }
                }
            } catch (Exception ex) {
                string msg = "DoLimitOrder exception: " + ex.Message;
                AddServerInfo(msg);
                _ = Global.monitor.SendMessage(msg);
                _ = ClsUtil.TeleString(msg);
                return "";
            }
        }

        /// <summary>
        /// Cancels by numeric id on the SWAP of the coin+basecoin symbol: "BTCUSDT" cancels on
        /// "BTC-USDT-SWAP". A non-numeric orderId throws in long.Parse, and that
        /// and any other exception are only logged, never rethrown.
        /// </summary>
        public override async Task DoCancelOrder(string symbol, string orderId)
        {
            try
            {
                string coin = symbol.Substring(0, symbol.Length - Global.baseCoin.Length);
                await _api.Trade.CancelOrderAsync(coin + "-" + Global.baseCoin + "-SWAP", long.Parse(orderId));
            }
            catch (Exception ex)
            {
                string msg = "DoCancelOrder exception: " + ex.Message;
                AddServerInfo(msg);
            }
        }
    }
}
