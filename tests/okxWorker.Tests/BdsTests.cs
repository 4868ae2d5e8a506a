using calbeTia;
using OKX.Api;
using Xunit;

namespace okxWorker.Tests
{
    /// <summary>
    /// StgBDS: BD line items, entries, exits and caps.
    /// </summary>
    [Collection("stand-in")]
    public class BdsTests(StandIn standIn) : IAsyncLifetime
    {
        static readonly DateTime Day = new DateTime(2026, 12, 17, 11, 0, 0, DateTimeKind.Utc);
        const string Points = "\"多進場\":\"100\",\"空進場\":\"100\",\"停損比\":\"50\",\"啟動移停比\":\"100\",\"移停拉回比\":\"30\",\"直接停利比\":\"300\"";

        public Task InitializeAsync() => Task.CompletedTask;
        public Task DisposeAsync() => StandIn.StopWorker();

        static Task Quote(int minute, decimal price) =>
            Global.workStrategy.ExecQuote(new QuoteEntry { symbol = "BTC-USDT-SWAP", timestamp = Day.AddMinutes(minute), price = price });

        static List<ClsTradeRecord> Trades => Global.workStrategy.listTrade;

        static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); ++i) Thread.Sleep(100);
            Thread.Sleep(300);
            Assert.True(condition());
        }

        [Fact]
        public async Task LongEntryWithLimitTakeProfitThenTrailingExitCancelsIt()
        {
            await StandIn.StartWorker("51", "{\"策略\":\"BDS\",\"模式\":\"實單\",\"交易貨幣\":\"BTC\",\"BD線畫線日\":\"每天\",\"BD線開盤時間\":1100,\"限價停利單\":true," + Points + "}");
            int start = StandIn.Console.Count, sent = standIn.ServerQ.Count;
            var items = Global.workStrategy.listStgItem;
            standIn.Okx(Day, 43000);
            Until(() => standIn.ServerQ.Since(sent).Any(l => l.Contains("\"action\":\"update\"")));   // the new item is stored
            var item = (StgItemBDS)items[0];
            standIn.Okx(Day.AddMinutes(1), 43150);     // long; limit take profit at 43450
            Until(() => item.orderId != 0);
            long takeProfitId = item.orderId;
            standIn.Okx(Day.AddMinutes(2), 43300);     // trailing stop starts at 43250
            Until(() => item.極值 == 43300);
            standIn.Okx(Day.AddMinutes(3), 43260);     // pulled back below 43270
            Until(() => !item.啟動);

            StandIn.Console.WaitFor("### [實單] BUY 1.0(0.010) BTCUSDT@43150", 10, start);
            StandIn.Console.WaitFor($"Remove limit order", 10, start);
            StandIn.Console.WaitFor("### [實單] SELL 1.0(0.010) BTCUSDT@43260", 10, start);
            Assert.Equal(0L, item.orderId);
            Assert.False((await Exchange().Trade.CancelOrderAsync("BTC-USDT-SWAP", takeProfitId)).Success);   // no longer rests
            Assert.Equal(new[] { "多進", "多移停" }, Trades.Select(t => t.狀態));
            Assert.All(Trades, t => Assert.Matches(@"^\d+$", t.OrderId));
            string doc = StandIn.Doc("51");
            Assert.Contains("\"狀態\": \"多移停\"", doc);
            Assert.Contains("\"基準價\": 43050.0", doc);
            Assert.Contains(standIn.ServerQ.Since(sent), l => l.Contains("\"id\":\"51\"") && l.Contains("\"action\":\"update\""));
        }

        [Fact]
        public async Task EntryAndExitThresholds()
        {
            await StandIn.StartWorker("52", "{\"策略\":\"BDS\",\"模式\":\"模擬單\",\"交易貨幣\":\"BTC\",\"BD線畫線日\":\"每n分\",\"BD線每n分\":10,\"最多停損次數\":2," + Points + "}");
            await Quote(10, 43000);   // item 1, targets 43100 / 42900
            await Quote(11, 42901);   // inside the band
            await Quote(12, 42900);   // short at 42900, stop 42950, take profit 42600
            await Quote(13, 42949);
            await Quote(14, 42950);   // stop loss 1 of 2, the item goes on
            await Quote(15, 42850);   // short again at 42850 (the base followed the last entry)
            await Quote(16, 42550);   // take profit at 42850 - 300, the item stops
            await Quote(17, 41000);
            Assert.Equal(new[] { "空進", "空停損", "空進", "空直停" }, Trades.Select(t => t.狀態));
            Assert.Equal(new[] { 42900m, 42950m, 42850m, 42550m }, Trades.Select(t => t.價格));
            var item = (StgItemBDS)Global.workStrategy.listStgItem.Single();
            Assert.Equal((false, 1, enum狀態.停止), (item.啟動, item.停損次數, item.狀態));
        }

        [Fact]
        public async Task StopCountAndPositionCapsStopItems()
        {
            await StandIn.StartWorker("53", "{\"策略\":\"BDS\",\"模式\":\"模擬單\",\"交易貨幣\":\"BTC\",\"BD線畫線日\":\"每n分\",\"BD線每n分\":1,\"最多停損次數\":1,\"全部進場口數\":1," + Points + "}");
            await Quote(1, 43000);    // item 1
            await Quote(2, 43100);    // item 2; item 1 goes long at 43100
            await Quote(3, 43200);    // item 3; item 2 would go long past 全部進場口數; item 1 starts trailing
            await Quote(4, 43095);    // item 4; item 3 goes short, item 1 leaves on the trailing stop
            await Quote(5, 43145);    // item 5; item 3 stops out and stops at 最多停損次數
            Assert.Equal(new[] { false, false, false, true, true }, Global.workStrategy.listStgItem.Select(i => i.啟動));
            Assert.Equal(new[] { "多進", "空進", "多移停", "空停損" }, Trades.Select(t => t.狀態));
            Assert.Equal(new[] { 1, 3, 1, 3 }, Trades.Select(t => t.子策略));
            StandIn.Console.WaitFor("[2] 策略口數已達1口");
            StandIn.Console.WaitFor("[3] 停損次數已1次，策略停止。");
        }

        [Fact]
        public async Task OrderFlowControlsSplitAndSmartLimit()
        {
            await StandIn.StartWorker("54", "{\"策略\":\"BDS\",\"模式\":\"實單\",\"交易貨幣\":\"BTC\",\"下單流控\":\"分散下單\",\"每次下單口數\":2,\"下單頻率\":1}");
            var stg = Global.workStrategy;
            decimal before = await Position();
            var split = new ClsTradeRecord { 口數 = 5, 動作 = "BUY", 幣別 = "BTC", 基礎貨幣 = "USDT", 價格 = 43000, OrderId = "" };
            await stg.DoOkxOrder(split);
            Assert.Matches(@"^\d+,\d+,\d+$", split.OrderId);

            stg.下單流控 = "智慧限價單";
            var smart = new ClsTradeRecord { 口數 = 5, 動作 = "SELL", 幣別 = "BTC", 基礎貨幣 = "USDT", 價格 = 43000, OrderId = "", 部分成交量 = 0.02m };
            await stg.DoOkxOrder(smart);
            Assert.Matches(@"^\d+$", smart.OrderId);
            Assert.Equal(2, await Position() - before);   // 5 bought, 3 of 5 sold: 2 were filled before
        }

        /// <summary>
        /// A client of the stand-in exchange account that the worker trades on.
        /// </summary>
        static OkxRestApiClient Exchange()
        {
            var okx = new OkxRestApiClient(new OkxRestApiOptions());
            okx.SetApiCredentials("key", "secret", "pass");
            return okx;
        }

        static async Task<decimal> Position()
        {
            return (await Exchange().Account.GetPositionsAsync()).Data.Where(p => p.InstrumentId == "BTC-USDT-SWAP").Sum(p => p.PositionsQuantity);
        }

        [Fact]
        public async Task BnbTradesInItsConfiguredUnit()
        {
            await StandIn.StartWorker("55", "{\"策略\":\"BDS\",\"模式\":\"模擬單\",\"交易貨幣\":\"BNB\",\"BD線畫線日\":\"每n分\",\"BD線每n分\":10," + Points + "}");
            await Global.workStrategy.ExecQuote(new QuoteEntry { symbol = "BNB-USDT-SWAP", timestamp = Day.AddMinutes(10), price = 600 });
            await Global.workStrategy.ExecQuote(new QuoteEntry { symbol = "BNB-USDT-SWAP", timestamp = Day.AddMinutes(11), price = 700 });
            var trade = Trades.Single();
            Assert.Equal(("多進", trade.口數 * 0.01m), (trade.狀態, trade.數量));
        }
    }
}
