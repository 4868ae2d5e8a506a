using calbeTia;
using Xunit;

namespace okxWorker.Tests
{
    /// <summary>
    /// Feed lines through ClsBrokerOkx and StgBase.DoQuote.
    /// </summary>
    [Collection("stand-in")]
    public class QuoteTests(StandIn standIn) : IAsyncLifetime
    {
        static readonly DateTime Day = new DateTime(2026, 12, 17, 0, 0, 0, DateTimeKind.Utc);

        public Task InitializeAsync() => Task.CompletedTask;
        public Task DisposeAsync() => StandIn.StopWorker();

        [Fact]
        public async Task OkxTicksPassOnePerIntervalWithinTradingHours()
        {
            await StandIn.StartWorker("61", "{\"策略\":\"BDS\",\"模式\":\"模擬單\",\"交易貨幣\":\"BTC\",\"開始時間\":1000,\"結束時間\":1200,\"報價間隔\":60}");
            int start = StandIn.Console.Count;

            standIn.Okx(Day.AddHours(9).AddSeconds(50), 42001);
            standIn.Okx(Day.AddHours(10).AddSeconds(5), 42002);
            standIn.Okx(Day.AddHours(10).AddSeconds(40), 42003);
            standIn.Okx(Day.AddHours(12).AddMinutes(1), 42004);
            standIn.Okx(Day.AddHours(10).AddMinutes(1), 42005);

            StandIn.Console.WaitFor("(2026-12-17 10:01:00) BTC-USDT-SWAP=42005", 10, start);
            var quoted = StandIn.Console.Since(start).Where(l => l.Contains(") BTC-USDT-SWAP=")).ToList();
            Assert.Equal(2, quoted.Count);
            Assert.Contains("(2026-12-17 10:00:05) BTC-USDT-SWAP=42002", quoted[0]);
            Assert.Contains("\"price\":42005.0", await File.ReadAllTextAsync("Quotes/Worker-61.quote"));
            Assert.Equal(42005, Global.workStrategy.LatestQuotePrice[0]);
        }

        [Fact]
        public async Task SixLetterCoinPairsTwoBinanceSymbols()
        {
            await StandIn.StartWorker("62", "{\"策略\":\"BDS\",\"模式\":\"模擬單\",\"交易貨幣\":\"ETHBTC\"}");
            StandIn.Console.WaitFor("Spot BTCUSDT is registered.");
            int start = StandIn.Console.Count;

            standIn.Binance("ETHUSDT", Day.AddHours(10).AddSeconds(1), 3000.5m);
            standIn.Binance("BTCUSDT", Day.AddHours(10).AddSeconds(2), 43000.1m);

            StandIn.Console.WaitFor(") ETHUSDT,BTCUSDT=3000.5,43000.1", 10, start);
            Assert.Contains("\"price\":3000.5,\"price2\":43000.1", await File.ReadAllTextAsync("Quotes/Worker-62.quote"));
        }

        [Fact]
        public async Task AFailingStrategyStepIsLoggedAndLaterTicksGoOn()
        {
            await StandIn.StartWorker("63", "{\"策略\":\"BDS\",\"模式\":\"模擬單\",\"交易貨幣\":\"BTC\",\"BD線畫線日\":\"每n分\",\"BD線每n分\":1,\"多進場\":\"\"}");
            int start = StandIn.Console.Count;

            standIn.Okx(Day.AddHours(10).AddMinutes(1), 42001);   // the new item's 目標多 can't be worked out
            StandIn.Console.WaitFor("DoQuote failed. Exception: ", 10, start);
            standIn.Okx(Day.AddHours(10).AddMinutes(2), 42002);
            StandIn.Console.WaitFor("(2026-12-17 10:02:00) BTC-USDT-SWAP=42002", 10, start);
        }
    }
}
