/*
 * Runs a trading strategy from a list of sub-strategy items and a list of trade records. DoQuote
 * filters incoming quotes by symbol, trading window and tick interval, then hands them to
 * ExecQuote. The order helpers DoBuyOrder, DoSellOrder and DoSquare go through PrepareTrade, which
 * records the trade and moves 部位 and 現金部位. They then call 更新資金淨值, and DoExecTrade sends orders
 * only in 實單 mode. Concrete Stg and StgItem classes are found by reflection from the type name,
 * and state is saved to and reloaded from a Firestore document keyed by the worker id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using Google.Cloud.Firestore;
using static calbeTia.ClsUtil;
using Google.Api;
using System.Reflection;

namespace calbeTia
{
    public class StgBase
    {
        public string 版本 { get; set; }
        public string 模式 { get; set; }
        /// <summary>
        /// Drops the first three characters of the runtime class name, so a subclass named StgBDS
        /// yields BDS. CreateStgItem and LoadListStgItem use this to find the matching StgItem
        /// class.
        /// </summary>
        public string 策略 { get { return GetType().Name.Substring(3); } }
        [Browsable(false)]
        public List<StgItemBase> listStgItem { get; }
        [Browsable(false)]
        public List<ClsTradeRecord> listTrade { get; }

        /// <summary>
        /// Minutes of the day (hour*60+minute) added by AddRequiredTick; DoQuote lets a quote
        /// through at these minutes even when its tick was already handled.
        /// </summary>
        [Browsable(false)]
        [Newtonsoft.Json.JsonIgnore]
        public List<int> requiredTicks { get; }
        /// <summary>
        /// Seconds subtracted from a quote's timestamp before its minute is checked against
        /// requiredTicks.
        /// </summary>
        [Browsable(false)]
        [Newtonsoft.Json.JsonIgnore]
        public decimal requiredOffset { get; set; }

        public int 部位 { 
            get { 
                int d = 0; 
                foreach (var sti in listStgItem)
                    d += sti.部位;
                return d;
            } 
        }
        public string 用戶 { get; set; }
        public string Server { get; set; }
        public string 交易貨幣 { get; set; }
        /// <summary>
        /// Falls back to USDT when the account has no base coin set.
        /// </summary>
        public string 基礎貨幣 { 
            get { return String.IsNullOrEmpty(Global.account.BaseCoin) ? "USDT" : Global.account.BaseCoin; }
        }
        /// <summary>
        /// Signed holding in lots: each item's 部位 times its 下單數, summed; e.g. items at +1×2 and
        /// −1×3 give −1. Net value and cash are derived from this.
        /// </summary>
        public decimal 總口數
        {
            get {
                decimal d = 0.0M;
                foreach(var sti in listStgItem)
                {
                    d += sti.部位 * sti.下單數;
                }
                return d;
            }
        }
        public enum部位管理 部位管理 { get; set; }
        public decimal 每次金額 { get; set; }
        public decimal 固定口數 { get; set; }
        
        /// <summary>
        /// Written only by 設定資金淨值 (through the setter) or 更新資金淨值, which keeps it tied to cash by:
        /// net = 現金部位 + 總口數 × 目前報價 × unitSize.
        /// </summary>
        private decimal _資金淨值;
        public decimal 資金淨值
        {
            get { 
                return _資金淨值; 
            }
            set {
                設定資金淨值(value);
            }
        }

        [Browsable(false)]
        public decimal 目前報價 { get; set; }
        [Browsable(false)]
        public decimal 現金部位 { get; set; }
        public decimal 槓桿倍數 { get; set; }
        public decimal 交易成本 { get; set; }
        public string 啟動時間 { get; set; }
        public int 開始時間 { get; set; }
        public int 結束時間 { get; set; }
        public int 重啟時間 { get; set; }
        public int 報價間隔 { get; set; }
        public int 報價偏移 { get; set; }
        public int 部位即時調整 { get; set; }
        public string 下單流控 { get; set; }
        public int 下單頻率 { get; set; }
        public int 每次下單口數 { get; set; }
        public decimal 等單時間 { get; set; }

        [Browsable(false)]
        public virtual bool PremiumIndex { get { return false; } }
        [Browsable(false)]
        [Newtonsoft.Json.JsonIgnore]
        public decimal[] LatestQuotePrice;

        /// <summary>
        /// Per symbol index, the last tick DoQuote acted on; -1 means none yet.
        /// </summary>
        private int[] _lastTick = new int[] { -1, -1 };
        /// <summary>
        /// Per symbol index, the last required minute already let through, so each required minute
        /// passes once per symbol.
        /// </summary>
        private int[] _lastRequird = new int[] { -1, -1 };
        /// <summary>
        /// Prices held while DoQuote waits for both symbols to reach the same tick.
        /// </summary>
        private decimal[] _lastPrice = new decimal[2];

        public StgBase()
        {
            // The lists are created before 資金淨值 is assigned below, because its setter reads 總口數,
            // which iterates listStgItem; with no items the whole 1000 becomes cash.
            this.listStgItem = new List<StgItemBase>();
            this.listTrade = new List<ClsTradeRecord>();
            this.requiredTicks = new List<int>();
            模式 = "模擬單";
            用戶 = "";
            Server = "";
            交易貨幣 = "BTC";
            部位管理 = enum部位管理.固定口數;
            每次金額 = 1000;
            固定口數 = 1.0M;
            資金淨值 = 1000;
            槓桿倍數 = 10;
            交易成本 = 0.05M;
            開始時間 = 0;
            結束時間 = 2359;
            重啟時間 = 2335;
            報價間隔 = 60;
            報價偏移 = 0;
            下單頻率 = 0;
            每次下單口數 = 0;
            啟動時間 = "";
            部位即時調整 = 0;
            LatestQuotePrice = new decimal[2];
        }

        /// <summary>
        /// Instantiates calbeTia.Stg{策略} through its parameterless constructor; an unknown name
        /// fails the assertion.
        /// </summary>
        internal static StgBase CreateStrategy(string 策略)
        {
            string name = "calbeTia.Stg" + 策略;
            Type? type = Type.GetType(name);
            Global.Assert(type != null, "Invalid class name " + name);
            StgBase? stg = Activator.CreateInstance(type!) as StgBase;
            return stg!;
        }

        /// <summary>
        /// Creates the item class paired with this strategy and numbers it one past the current
        /// count. It links the item back through xStg, sizes it with 計算口數 from the current 資金淨值 and
        /// the given price, and appends it.
        /// </summary>
        public virtual StgItemBase CreateStgItem(DateTime dt, decimal price)
        {
            string name = "calbeTia.StgItem" + 策略;
            Type? type = Type.GetType(name);
            Global.Assert(type != null, "Invalid class name " + name);
            StgItemBase? sti = Activator.CreateInstance(type!) as StgItemBase;

            sti!.啟動 = true;
            sti!.編號 = listStgItem.Count + 1;
            sti!.xStg = this;
            sti.下單數 = 計算口數(資金淨值, price);
            sti!.啟動時間 = dt.ToString("yyyy/MM/dd HH:mm:ss");
            listStgItem.Add(sti!);
            return sti;
        }

        /// <summary>
        /// Cancels any outstanding order on the 交易貨幣+基礎貨幣 symbol (e.g. BTCUSDT) before marking the
        /// item stopped. 部位 is left as it is, so an open position is not closed here.
        /// </summary>
        public virtual async Task StopStgItem(StgItemBase sti, DateTime dt)
        {
            if (sti.orderId != 0)
            {
                Global.AddInfo($"Remove limit order {sti.orderId}");
                string symbol = 交易貨幣 + 基礎貨幣;
                await Global.agent.DoCancelOrder(symbol, sti.orderId.ToString());
                sti.orderId = 0;
            }
            sti.啟動 = false;
            sti.停止時間 = dt.ToString("yyyy/MM/dd HH:mm:ss");
            sti.狀態 = enum狀態.停止;
        }

        public virtual void Start()
        {
            // Resetting the trackers makes the next quote of each symbol count as a new tick.
            _lastTick[0] = -1;
            _lastTick[1] = -1;
            _lastRequird[0] = -1;
            _lastRequird[1] = -1;
            // 重啟時間 is HHMM: 2335 becomes 23:35:10, ten seconds past the minute.
            Global.restartTime = new TimeSpan(重啟時間 / 100, 重啟時間 % 100, 10);
            DisplayParams();
        }

        public virtual async Task PreData()
        {
            await Task.Delay(0);
        }

        /// <summary>
        /// Returns one QuoteEntry per day at time hm (HHMM, UTC), newest first, for the given
        /// number of days. Each day comes from the cached dictionary or, when missing, from
        /// exchange klines. Newly fetched days are written back in one update.
        /// </summary>
        public async Task<List<QuoteEntry>> ReadQuoteData(int hm, int days)
        {
            Dictionary<string, QuoteEntry> dict = await Global.firestore.LoadQuoteDataFromDb(hm);

            // Read historical data
            DateTime now = DateTime.Now.ToUniversalTime();
            int hour = hm / 100;
            int minute = hm % 100;
            DateTime lasttime = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0, DateTimeKind.Utc);
            // Picks the latest hm at or before now, then adds a day because the loop subtracts one
            // first. Example: at 10:00 UTC with hm 1200, today's 12:00 is in the future, so the
            // first entry is yesterday 12:00; with hm 930 it is today 09:30.
            if (lasttime > now) lasttime -= TimeSpan.FromDays(1);
            lasttime += TimeSpan.FromDays(1);
            bool needUpdateDb = false;

            List<QuoteEntry> predata = new List<QuoteEntry>();
            for (int i = 0; i < days; ++i)
            {
                lasttime -= TimeSpan.FromDays(1);
                string tstr = lasttime.ToString("yyyy-MM-dd HH:mm:ss");

                // Lookup keys use the same yyyy-MM-dd HH:mm:ss text as the stored dictionary.
                if (dict.ContainsKey(tstr))
                {
                    predata.Add(dict[tstr]);
                }
                else
                {
                    QuoteEntry qe = new QuoteEntry();
                    qe.timestamp = lasttime;
                    // The first symbol fills price and every other symbol writes price2. Each
                    // takes the first kline of a five-minute window starting at lasttime, with its
                    // raw price divided by 100000000.
                    for (int k = 0; k < Global.quoteSymbols.Length; ++k)
                    {
                        string symbol = Global.quoteSymbols[k];
                        DateTime t1 = lasttime;
                        DateTime t2 = t1 + TimeSpan.FromMinutes(5);
                        List<QuoteEntry> data = await Global.agent.apiKlineChuck(symbol, t1, t2);
                        // A missing day aborts the whole read after logging and notifying the
                        // monitor; days fetched before it are not written back.
                        if (data.Count < 1)
                        {
                            string msg = $"Fail to get data of {symbol} at {lasttime:yyyy-MM-dd HH:mm:ss}";
                            Global.AddInfo(msg);
                            await Global.monitor.SendMessage(msg);
                            throw new Exception(msg);
                        }
                        if (k == 0)
                            qe!.price = data[0].price / 100000000.0M;
                        else
                            qe!.price2 = data[0].price / 100000000.0M;
                    }
                    dict[tstr] = qe;
                    predata.Add(qe);
                    needUpdateDb = true;
                }
            }

            // Written back only when at least one day had to be fetched.
            if (needUpdateDb)
            {
                await Global.firestore.UpdateQuoteDatabase(hm, dict);
            }

            return predata;
        }

        /// <summary>
        /// If input end with '%', parse input as percentage, else, return input directly.
        /// </summary>
        public static decimal PctOrPt(decimal price, string ratio_or_point)
        {
            // Example: price 50000 with "2%" gives 1000, while "150" gives 150 whatever the price.
            // An empty string throws from Last().
            if (ratio_or_point.Last() == '%')
            {
                decimal ratio = decimal.Parse(ratio_or_point.Substring(0, ratio_or_point.Length - 1));
                return price * ratio / 100;
            }
            else
            {
                return decimal.Parse(ratio_or_point);
            }
        }

        /// <summary>
        /// Logs every public instance property, including those declared by the concrete subclass.
        /// Properties marked [Browsable(false)] are skipped, and properties without the attribute
        /// are shown.
        /// </summary>
        private void DisplayParams()
        {
            Global.AddInfo("策略 " + 策略 + ":");
            PropertyInfo[] data = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo pi in data)
            {
                object[] attrs = pi.GetCustomAttributes(typeof(BrowsableAttribute), false);
                if (attrs.Length > 0)
                {
                    BrowsableAttribute? ba = attrs[0] as BrowsableAttribute;
                    if (!ba!.Browsable)
                        continue;
                }
                Global.AddInfo($"  {pi.Name} = {pi.GetValue(this, null)}");
            }
        }

        /// <summary>
        /// 策略在Quote event發生時的行為設定；各策略應在此函數改版
        /// </summary>
        public virtual async Task ExecQuote(QuoteEntry qe)
        {
            // The base behaviour only forwards the quote to the monitor.
            await Global.monitor.SendQuote(qe);
        }

        /// <summary>
        /// position is a signed change in multiples of 下單數: +1 buys once, −2 sells twice. The
        /// method records the trade, then moves sti.部位 by position and 現金部位 by
        /// −position×下單數×price×unitSize. E.g. position +1, 下單數 2, price 100 and unitSize 0.01
        /// reduce cash by 2. Returns null for a zero change.
        /// </summary>
        public virtual ClsTradeRecord? PrepareTrade(StgItemBase sti, string token, int position, QuoteEntry qe, string msg, decimal filled = 0)
        {
            if (position == 0)
                return null;

            decimal usize = Global.unitSize;

            // The quote symbol must begin with the token, e.g. BTCUSDT for BTC, and only three
            // tokens are accepted.
            Global.Assert(qe.symbol.StartsWith(token), "Trade token mismatch: " + qe.symbol + " & " + token);
            Global.Assert(token == "BTC" || token == "ETH" || token == "BNB", "Unknown token " + token);

            ClsTradeRecord tr = new ClsTradeRecord();
            tr.編號 = listTrade.Count + 1;
            tr.模式 = 模式;
            tr.子策略 = sti.編號;
            tr.時間 = qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss");
            tr.動作 = position > 0 ? "BUY" : "SELL";
            tr.口數 = sti.下單數 * Math.Abs(position);
            tr.幣別 = token;
            tr.基礎貨幣 = 基礎貨幣;
            tr.數量 = usize * tr.口數;
            tr.價格 = qe.price;
            tr.狀態 = msg;
            tr.OrderId = "";
            tr.部分成交量 = filled;
            tr.AddInfo();
            listTrade.Add(tr);

            sti.部位 += position;
            現金部位 -= position * sti.下單數 * tr.價格 * Global.unitSize;

            return tr;
        }

        /// <summary>
        /// Takes a signed lot count directly instead of a multiple of 下單數. Unlike PrepareTrade, it
        /// leaves sti.部位 and 現金部位 unchanged.
        /// </summary>
        public virtual ClsTradeRecord? PrepareTrade口數(StgItemBase sti, string token, decimal 口數, QuoteEntry qe, string msg, decimal filled = 0)
        {
            if (口數 == 0)
                return null;

            decimal usize = Global.unitSize;

            Global.Assert(qe.symbol.StartsWith(token), "Trade token mismatch: " + qe.symbol + " & " + token);
            Global.Assert(token == "BTC" || token == "ETH" || token == "BNB", "Unknown token " + token);

            ClsTradeRecord tr = new ClsTradeRecord();
            tr.編號 = listTrade.Count + 1;
            tr.模式 = 模式;
            tr.子策略 = sti.編號;
            tr.時間 = qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss");
            tr.動作 = 口數 > 0 ? "BUY" : "SELL";
            tr.口數 = Math.Abs(口數);
            tr.幣別 = token;
            tr.基礎貨幣 = 基礎貨幣;
            tr.數量 = usize * tr.口數;
            tr.價格 = qe.price;
            tr.狀態 = msg;
            tr.OrderId = "";
            tr.部分成交量 = filled;
            tr.AddInfo();
            listTrade.Add(tr);

            return tr;
        }

        /// <summary>
        /// Only records in 實單 mode reach the exchange; under the default 模擬單 mode this method does
        /// nothing, and no state is saved here.
        /// </summary>
        public virtual async Task DoExecTrade(ClsTradeRecord tr)
        {
            // do something for real trade here.
            if (tr != null && tr.模式 == "實單")
            {
                await DoOkxOrder(tr);
            }
        }

        public async Task DoOkxOrder(ClsTradeRecord tr)
        {
            // 下單流控 chooses the path: 智慧限價單 places one smart limit order, and any other value,
            // including 分散下單 or null, places market orders.
            if (下單流控 == "智慧限價單")
                await DoBinanceSmartLimitOrder(tr);
            else
                await DoBinanceMarketOrder(tr);
        }

        public async Task DoBinanceMarketOrder(ClsTradeRecord tr)
        {
            // Quantity still to fill is lots times unitSize minus what was already filled. It is
            // split only when 下單流控 is 分散下單 and both 下單頻率 and 每次下單口數 are positive; otherwise one
            // order covers it all. Example with unitSize 1: 5 lots and 每次下單口數 2 give orders of 2,
            // 2 and 1.
            decimal total = tr.口數 * Global.unitSize - tr.部分成交量;
            decimal perOrder = 每次下單口數 * Global.unitSize;
            if (下單頻率 <= 0 || perOrder <= 0 || 下單流控 != "分散下單") perOrder = total;

            for (; total > 0; )
            {
                if (perOrder > total) perOrder = total;
                ClsOrder order = new ClsOrder();
                order.coin = tr.幣別;
                order.basecoin = tr.基礎貨幣;
                order.price = tr.價格;
                // The sign carries the side: positive buys, negative sells.
                order.qty = perOrder * (tr.動作 == "BUY" ? 1 : -1);
                string orderResult = await Global.agent.DoMarketOrder(order);
                // Order ids accumulate comma-separated in tr.OrderId.
                if (!String.IsNullOrEmpty(tr.OrderId)) tr.OrderId += ",";
                tr.OrderId += orderResult;
                total -= perOrder;
                // Waits 下單頻率 seconds after every order, including the last; 0 means no wait.
                await Task.Delay(下單頻率 * 1000);
            }

            // State is saved once, after the last slice returns.
            await StoreItemsAndTrades();
        }

        public async Task DoBinanceSmartLimitOrder(ClsTradeRecord tr)
        {
            decimal amount = tr.口數 * Global.unitSize - tr.部分成交量;
            ClsOrder order = new ClsOrder();
            order.coin = tr.幣別;
            order.basecoin = tr.基礎貨幣;
            order.price = tr.價格;
            order.qty = amount * (tr.動作 == "BUY" ? 1 : -1);
            // The agent call runs on a thread-pool thread, and its result replaces tr.OrderId.
            tr.OrderId = await Task.Run(() => Global.agent.DoSmartLimitOrder(order));
            await StoreItemsAndTrades();
        }

        /// <summary>
        /// 下單數 is re-sized only when the item is flat, so adding to an open position keeps its lot
        /// size. Once a record exists, 狀態 becomes 作多, 出場 is cleared and net value is recomputed at
        /// the quote price before the order goes out.
        /// </summary>
        public virtual async Task DoBuyOrder(StgItemBase sti, int pos, QuoteEntry qe, string msg)
        {
            if (sti.部位 == 0)
                sti.下單數 = 計算口數(資金淨值, qe.price);
            AddStgInfo(sti, $"多單進場 {交易貨幣}@{qe.price}");
            var tr = PrepareTrade(sti, 交易貨幣, pos, qe, msg);
            if (tr != null)
            {
                sti.狀態 = enum狀態.作多;
                sti.出場 = "";
                更新資金淨值(qe.price);
                await DoExecTrade(tr);
            }
        }

        /// <summary>
        /// Mirrors DoBuyOrder: pos is negated, so a positive pos opens or adds to a short, and 狀態
        /// becomes 作空.
        /// </summary>
        public virtual async Task DoSellOrder(StgItemBase sti, int pos, QuoteEntry qe, string msg)
        {
            if (sti.部位 == 0)
                sti.下單數 = 計算口數(資金淨值, qe.price);
            AddStgInfo(sti, $"空單進場 @{qe.price}");
            var tr = PrepareTrade(sti, 交易貨幣, -pos, qe, msg);
            if (tr != null)
            {
                sti.狀態 = enum狀態.作空;
                sti.出場 = "";
                更新資金淨值(qe.price);
                await DoExecTrade(tr);
            }
        }

        /// <summary>
        /// Cancels any pending limit order, then closes the whole 部位 with one opposite trade,
        /// passing sti.filled as the quantity already filled. 下單數 is then re-sized from the freshly
        /// updated net value for the next entry. 出場 is set even when the item was already flat.
        /// </summary>
        public virtual async Task DoSquare(StgItemBase sti, QuoteEntry qe, string msg)
        {
            if (sti.orderId != 0)
            {
                string oid = sti.orderId.ToString();
                // orderId is cleared before the cancel is awaited, so any call running during the
                // await sees no pending order.
                sti.orderId = 0;
                Global.AddInfo($"Remove limit order " + oid);
                string symbol = 交易貨幣 + 基礎貨幣;
                await Global.agent.DoCancelOrder(symbol, oid);
            }
            sti.出場 = msg;
            if (sti.部位 != 0)
            {
                var tr = PrepareTrade(sti, 交易貨幣, -sti.部位, qe, msg, sti.filled);
                if (tr != null)
                {
                    sti.狀態 = enum狀態.空手;
                    decimal capital = 更新資金淨值(qe.price);
                    sti.下單數 = 計算口數(capital, qe.price);
                    await DoExecTrade(tr);
                }
            }
        }

        /// <summary>
        /// Lot count by 部位管理. 固定口數 returns it unchanged, even at price 0. Otherwise a zero price
        /// gives 1, 固定金額 floors 每次金額/(price×unitSize), 槓桿 floors capital×槓桿倍數/(price×unitSize), and
        /// any other mode gives 1. Example with unitSize 0.001 and price 50000: 每次金額 1000 gives 20
        /// lots, and capital 1000 at 10× gives 200.
        /// </summary>
        protected virtual decimal 計算口數(decimal capital, decimal price)
        {
            decimal usize = Global.unitSize;
            if (部位管理 == enum部位管理.固定口數)
                return 固定口數;

            if (price == 0) return 1.0M;

            if (部位管理 == enum部位管理.固定金額)
                return (int)Math.Floor(每次金額 / (price * usize));

            if (部位管理 == enum部位管理.槓桿)
            {
                decimal contractValue = capital * 槓桿倍數;
                decimal amount = (int)Math.Floor(contractValue / (price * usize));
                return amount;
            }
            return 1.0M;
        }

        /// <summary>
        /// Same formula as 更新資金淨值 but at any given price, storing nothing.
        /// </summary>
        public decimal 計算浮動淨值(decimal price)
        {
            decimal usize = Global.unitSize;
            return 現金部位 + 總口數 * price * usize;
        }

        /// <summary>
        /// A zero price keeps the previous 目前報價, so net value is recomputed at the last known
        /// quote.
        /// </summary>
        public decimal 更新資金淨值(decimal price)
        {
            decimal usize = Global.unitSize;
            if (price != 0)
                目前報價 = price;
            _資金淨值 = 現金部位 + 總口數 * 目前報價 * usize;
            return _資金淨值;
        }

        /// <summary>
        /// Inverse of 更新資金淨值: fixes net value and backs out cash. Example: net 1000, 總口數 2, 目前報價
        /// 100 and unitSize 1 give 現金部位 800.
        /// </summary>
        private void 設定資金淨值(decimal value)
        {
            decimal usize = Global.unitSize;
            _資金淨值 = value;
            現金部位 = _資金淨值 - 總口數 * 目前報價 * usize;
        }

        public virtual async Task DoChangePosition(StgItemBase sti, QuoteEntry qe, enum貨幣2 tokenFrom, enum貨幣2 tokenTo)
        {
            await Task.Delay(0);
        }

        /// <summary>
        /// Each of stg, items and trades is optional; a missing key leaves that part unchanged.
        /// </summary>
        public void LoadDocument(Google.Cloud.Firestore.DocumentSnapshot doc)
        {
            Dictionary<string, object> objs = doc.ToDictionary();
            if (objs.ContainsKey("stg"))
            {
                LoadDocumentObject(this, objs["stg"] as Dictionary<string, object>);
            }

            if (objs.ContainsKey("items"))
            {
                LoadListStgItem(objs["items"] as List<object>);
            }

            if (objs.ContainsKey("trades"))
            {
                LoadListTradeRecord(objs["trades"] as List<object>);
            }
        }

        private void LoadListStgItem(List<object>? items)
        {
            // Keeps at least seven days; a keepDays below 7 is raised to 7.
            int days = Math.Max(7, Global.setting.keepDays);
            DateTime earliestDate = DateTime.Now.AddDays(-days);

            Type? itype = Type.GetType("calbeTia.StgItem" + 策略);
            listStgItem.Clear();
            foreach (Dictionary<string, object> x in items!)
            {
                StgItemBase? sti = Activator.CreateInstance(itype!) as StgItemBase;
                if (sti == null)
                {
                    Global.AddInfo($"Failed to create type {itype}");
                    continue;
                }
                LoadDocumentObject(sti, x);
                try
                {
                    if (!String.IsNullOrEmpty(sti.啟動時間))
                    {
                        // Drops items that are stopped (not 啟動 and 狀態 停止) and started before the
                        // window; items with no 啟動時間 are kept. An unparsable date throws, so that
                        // item is skipped and logged.
                        if (!sti.啟動 && sti.狀態 == enum狀態.停止 && DateTime.Parse(sti.啟動時間) < earliestDate)
                            continue;
                    }
                    sti.xStg = this;
                    // Items are renumbered in load order rather than keeping stored numbers.
                    sti.編號 = listStgItem.Count + 1;
                    listStgItem.Add(sti);
                }
                catch (Exception ex)
                {
                    Global.AddInfo("LoadListStgItem: Unkown datetime format " + sti.啟動時間 + ", Exception: " + ex.Message);
                }
            }
        }

        private void LoadListTradeRecord(List<object>? trades)
        {
            int days = Math.Max(7, Global.setting.keepDays);
            DateTime earliestDate = DateTime.Now.AddDays(-days);

            listTrade.Clear();
            foreach (Dictionary<string, object> x in trades!)
            {
                ClsTradeRecord tr = new ClsTradeRecord();
                LoadDocumentObject(tr, x);
                try
                {
                    // Trades older than the window are dropped; an unparsable time skips the
                    // record and logs it.
                    if (DateTime.Parse(tr.時間) < earliestDate)
                        continue;
                    tr.編號 = listTrade.Count + 1;
                    listTrade.Add(tr);
                }
                catch (Exception ex)
                {
                    Global.AddInfo("LoadListTradeRecord: Unkown datetime format " + tr.時間 + ", Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes only stg.啟動時間 to StgPool/{workerId}; the item and trade lists are not part of
        /// this write.
        /// </summary>
        public async Task StoreTime()
        {
            var stg = new Dictionary<string, object?>
            {
                { "啟動時間", 啟動時間 },
            };

            var data = new Dictionary<string, object?>
            {
                { "stg", stg },
            };

            FirestoreDb db = Global.firestore.db;
            string docId = Global.auth.workerId;
            DocumentReference doc = db.Collection("StgPool").Document(docId);
            await Global.firestore.StoreToDb(doc, data, 5);
        }

        /// <summary>
        /// Writes the strategy's money fields plus every item and trade to the same StgPool
        /// document, then sends a status update to the monitor.
        /// </summary>
        public async Task StoreItemsAndTrades()
        {
            var stg = new Dictionary<string, object?>
            {
                { "啟動時間", 啟動時間 },
                { "資金淨值", (double)資金淨值 },
                { "目前報價", (double)目前報價 },
                { "現金部位", (double)現金部位 },
                { "部位即時調整", 部位即時調整 },
            };

            List<object> items = new List<object>();
            foreach (var sti in listStgItem)
            {
                items.Add(sti.getDbObject());
            }

            List<object> trades = new List<object>();
            foreach (var tr in listTrade)
            {
                trades.Add(tr.getDbObject());
            }

            var data = new Dictionary<string, object?>
            {
                { "stg", stg },
                { "items", items },
                { "trades", trades },
            };

            FirestoreDb db = Global.firestore.db;
            string docId = Global.auth.workerId;
            DocumentReference doc = db.Collection("StgPool").Document(docId);
            await Global.firestore.StoreToDb(doc, data, 5);

            await Global.monitor.SendStatus("update", null);
        }

        /// <summary>
        /// Converts HHMM to minute of day, e.g. 1430 becomes 870, the form DoQuote compares
        /// against.
        /// </summary>
        public void AddRequiredTick(int ts)
        {
            int hmOfDay = ts / 100 * 60 + ts % 100;
            requiredTicks.Add(hmOfDay);
        }

        /// <summary>
        /// async void, so callers cannot await it; every exception inside is caught and logged
        /// here.
        /// </summary>
        public virtual async void DoQuote(QuoteEntry qe)
        {
            try
            {
                if (Global.quoteSymbols == null)
                    return;

                // PINDEX quotes skip the symbol, window and tick checks and go straight to
                // ExecQuote.
                if (qe.symbol == "PINDEX")
                {
                    Global.AddInfo($"({qe.timestamp:yyyy-MM-dd HH:mm:ss}) {qe.symbol}={qe.price-qe.price2} ({qe.price}, {qe.price2})");
                    await ExecQuote(qe);
                    return;
                }

                int n = Global.quoteSymbols.Length;

                int qidx = 0;
                for (qidx = 0; qidx < n; ++qidx)
                {
                    if (Global.quoteSymbols[qidx] == qe.symbol)
                        break;
                }
                // Symbols not in quoteSymbols are ignored.
                if (qidx == n)
                    return;

                LatestQuotePrice[qidx] = qe.price;

                // The latest price is kept even before the system is ready or while quotes are
                // manual.
                if (!Global.systemReady)
                    return;

                if (Server == Global.manualQuote)
                    return;

                // Window bounds are HHMM converted to minutes and compared with the quote's hour
                // and minute, both ends inclusive. Example: 開始時間 930 and 結束時間 1600 give 570..960.
                int start = (開始時間 / 100) * 60 + (開始時間 % 100);
                int end = (結束時間 / 100) * 60 + (結束時間 % 100);
                int ts = qe.timestamp.Hour * 60 + qe.timestamp.Minute;
                if (ts < start || ts > end) return;

                // Index of the 報價間隔-second slot since start, shifted by 報價偏移 seconds. Example:
                // start 0, 報價間隔 60, offset 0 and a quote at 00:05:30 give (330−0−0)/60 = 5.
                int tick = ((ts * 60 + qe.timestamp.Second) - 報價偏移 - start * 60) / 報價間隔;

                DateTime t = qe.timestamp - TimeSpan.FromSeconds((double)requiredOffset);
                int ts2 = t.Hour * 60 + t.Minute;
                // A required minute passes once per symbol even inside an already-handled tick;
                // otherwise only the first quote of a new tick passes.
                if (requiredTicks.Contains(ts2) && _lastRequird[qidx] != ts2)
                {
                    _lastRequird[qidx] = ts2;
                }
                else if (_lastTick[qidx] == tick)
                    return;

                if (n == 1)
                {
                    _lastTick[qidx] = tick;
                    Global.AddInfo($"({qe.timestamp:yyyy-MM-dd HH:mm:ss}) {qe.symbol}={qe.price}");
                }
                else if (n == 2)
                {
                    _lastTick[qidx] = tick;
                    _lastPrice[qidx] = qe.price;
                    // With two symbols, a merged quote carries on only once both have reached the
                    // same tick. It holds the first symbol's price in price and the second's in
                    // price2, overwriting the incoming qe.
                    if (_lastTick[0] != _lastTick[1])
                    {
                        return; // wait for the other one
                    }

                    qe.price = _lastPrice[0];
                    qe.price2 = _lastPrice[1];
                    Global.AddInfo($"({qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss")}) {Global.quoteSymbols[0]},{Global.quoteSymbols[1]}={qe.price},{qe.price2}");
                }

                await ExecQuote(qe);
            }
            catch (Exception ex)
            {
                Global.AddInfo("DoQuote failed. Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefixes the log line with the item's 編號 in brackets.
        /// </summary>
        public static void AddStgInfo(StgItemBase sti, string msg)
        {
            Global.AddInfo($"[{sti.編號}] {msg}");
        }

        public virtual bool IsLimitEnabled()
        {
            return false;
        }

        public virtual void ApplyOrderUpdate(long orderId, string state, decimal price, decimal partial_filled)
        { }
    }
}
