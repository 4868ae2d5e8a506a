using calbeTia;
using Xunit;

namespace okxWorker.Tests
{
    /// <summary>
    /// StgPIndex: the premium index from Binance and Coinbase, its spread rules and sizing.
    /// </summary>
    [Collection("stand-in")]
    public class PIndexTests(StandIn standIn) : IAsyncLifetime
    {
        static readonly DateTime Day = new DateTime(2026, 12, 17, 10, 0, 0, DateTimeKind.Utc);

        public Task InitializeAsync() => Task.CompletedTask;
        public Task DisposeAsync() => StandIn.StopWorker();

        static List<ClsTradeRecord> Trades => Global.workStrategy.listTrade;

        /// <summary>
        /// An OKX quote, then a premium index of binance - coinbase at the same minute.
        /// </summary>
        static async Task Index(int minute, decimal okx, decimal binance, decimal coinbase)
        {
            var stg = Global.workStrategy;
            await stg.ExecQuote(new QuoteEntry { symbol = "BTC-USDT-SWAP", timestamp = Day.AddMinutes(minute), price = okx });
            await stg.ExecQuote(new QuoteEntry { symbol = "PINDEX", timestamp = Day.AddMinutes(minute).AddSeconds(30), price = binance, price2 = coinbase });
        }

        /// <summary>
        /// Coinbase tickers every second, from an hour earlier, while during runs: what a Coinbase
        /// (re)connect waits for.
        /// </summary>
        async Task Relaying(Func<Task> during)
        {
            bool on = true;
            var relay = Task.Run(async () =>
            {
                for (int s = 0; on; ++s, await Task.Delay(1000))
                    standIn.Coinbase(Day.AddMinutes(-60).AddSeconds(s), 43000);
            });
            try { await during(); }
            finally { on = false; await relay; }
        }

        [Fact]
        public async Task IndexFromSameSecondTicksTradesAndMissingIndexReconnects()
        {
            int start = StandIn.Console.Count;
            await Relaying(() => StandIn.StartWorker("71", "{\"策略\":\"PIndex\",\"模式\":\"實單\",\"交易貨幣\":\"BTC\",\"每N分\":1,\"策略方向\":\"多空都作\"}"));
            StandIn.Console.WaitFor("Binance Index BTCUSDT is registered.", 1, start);

            start = StandIn.Console.Count;
            standIn.Okx(Day, 43005);
            StandIn.Console.WaitFor("BTC-USDT-SWAP=43005", 10, start);
            standIn.Binance("BTCUSDT", Day.AddSeconds(30), 43000);
            standIn.Coinbase(Day.AddSeconds(30).AddMilliseconds(500), 43010);
            StandIn.Console.WaitFor("PINDEX=-10 (43000, 43010)", 10, start);
            StandIn.Console.WaitFor("Change position from 0.0 to 1.0", 10, start);
            Assert.Matches(@"^\d+$", Trades.Single().OrderId);
            Assert.Contains("\"狀態\": \"作多\"", StandIn.Doc("71"));

            standIn.Binance("BTCUSDT", Day.AddSeconds(50), 43000);     // the minute of the last index
            standIn.Coinbase(Day.AddSeconds(50), 43000);
            standIn.Binance("BTCUSDT", Day.AddSeconds(70), 43001);     // seconds apart
            standIn.Coinbase(Day.AddSeconds(71), 43002);
            standIn.Coinbase(Day.AddSeconds(70), 43003);
            StandIn.Console.WaitFor("PINDEX=-2 (43001, 43003)", 10, start);
            Assert.Equal(2, StandIn.Console.Since(start).Count(l => l.Contains(") PINDEX=")));

            start = StandIn.Console.Count;
            for (int minute = 2; minute < 6; ++minute)
                standIn.Okx(Day.AddMinutes(minute), 43005);
            StandIn.Console.WaitFor("No PINDEX(n=4), Reconnect...", 10, start);
            await Relaying(() => Task.Delay(16000));
            Assert.Single(StandIn.Console.Since(start), l => l.Contains("Coinbase Index BTC-USD is registered."));
        }

        [Fact]
        public async Task SpreadRulesSetThePosition()
        {
            await StandIn.StartWorker("72", "{\"策略\":\"PIndex\",\"模式\":\"模擬單\",\"交易貨幣\":\"BTC\",\"每N分\":5,\"策略方向\":\"多空都作\",\"正價差空\":\"20\",\"逆價差多\":\"5\"}", login: false);
            var stg = (StgPIndex)Global.workStrategy;
            var item = stg.listStgItem.Single();
            await Index(1, 43000, 43000, 43010);      // not a 每N分 minute
            await Index(5, 43000, 43000, 43005);      // -5 is not below -5
            await Index(10, 43000, 43000, 43006);     // long
            await Index(15, 43100, 43030, 43000);     // short
            await Index(20, 43100, 43000, 43000);     // 遇中線不出場 keeps the short
            stg.中線原則 = enum中線原則.遇中線出場;
            await Index(25, 43100, 43000, 43000);     // at the middle line the short leaves
            stg.策略方向 = enum策略方向.只作空;
            await Index(30, 43100, 43000, 43010);     // no long for 只作空
            await Index(35, 43100, 43030, 43000);
            stg.策略方向 = enum策略方向.只作多;
            await Index(40, 43100, 43030, 43000);     // a long-only strategy leaves on a short signal
            Assert.Equal(new[] { "作多", "作空", "平", "作空", "平" }, Trades.Select(t => t.狀態));
            Assert.Equal(new[] { 1m, 2m, 1m, 1m, 1m }, Trades.Select(t => t.口數));
            Assert.Equal((0, enum狀態.空手), (item.部位, item.狀態));
        }

        [Fact]
        public async Task LeverageSizingIsBoundedAndCapitalStopsTheItem()
        {
            await StandIn.StartWorker("73", "{\"策略\":\"PIndex\",\"模式\":\"模擬單\",\"交易貨幣\":\"BTC\",\"每N分\":1,\"策略方向\":\"多空都作\",\"部位管理\":\"槓桿\",\"最大金額\":5000,\"最小金額\":0,\"交易成本\":0}", login: false);
            var stg = (StgPIndex)Global.workStrategy;
            await Index(1, 50000, 50000, 50010);      // 1000 x 10 bounded to 5000: 10 lots of 500
            stg.最小金額 = 20000;
            await Index(2, 50000, 50030, 50000);      // at least 20000: 40 lots short
            Assert.Equal(new[] { 10m, 50m }, Trades.Select(t => t.口數));

            await Index(3, 50030, 50000, 50000);      // capital 1000 - 40 x 0.01 x 30 = 988 goes on
            await Index(4, 52600, 50000, 50000);      // capital 1000 - 40 x 0.01 x 2600 < 0: stop and close
            await Index(5, 40000, 50000, 50010);
            Assert.Equal(new[] { "作多", "作空", "平" }, Trades.Select(t => t.狀態));
            Assert.Equal((0, enum狀態.停止, "停損"), (stg.listStgItem[0].部位, stg.listStgItem[0].狀態, stg.listStgItem[0].出場));
        }
    }
}
