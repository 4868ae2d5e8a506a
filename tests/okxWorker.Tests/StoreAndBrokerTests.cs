using calbeTia;
using Xunit;

namespace okxWorker.Tests
{
    /// <summary>
    /// The Firestore and OKX stand-ins as ClsFirestore, StgBase and ClsBrokerOkx use them.
    /// </summary>
    [Collection("stand-in")]
    public class StoreAndBrokerTests : IAsyncLifetime
    {
        public Task InitializeAsync() => Task.CompletedTask;
        public Task DisposeAsync() => StandIn.StopWorker();

        [Fact]
        public async Task LoadsWorkerSettingAndAccountAndStoreTimeKeepsTheRest()
        {
            await StandIn.StartWorker("41", "{\"策略\":\"BDS\",\"模式\":\"模擬單\",\"交易貨幣\":\"ETH\",\"多進場\":\"50\",\"最多停損次數\":2,\"BD線畫線日\":\"每天\"}", login: false);

            var stg = Assert.IsType<StgBDS>(Global.workStrategy);
            Assert.Equal(("模擬單", "ETH", "50", 2, enum日周期.每天), (stg.模式, stg.交易貨幣, stg.多進場, stg.最多停損次數, stg.BD線畫線日));
            Assert.Equal((0.01m, 0.1m, 10, 7), (Global.setting.unitSize.BTC, Global.setting.unitSize.ETH, Global.setting.leverage, Global.setting.keepDays));
            Assert.Equal(("okx", "USDT", "demo@example.com"), (Global.account.Broker, Global.account.BaseCoin, Global.account.email));

            stg.啟動時間 = "2026/12/18 09:00:00";
            await stg.StoreTime();
            string doc = StandIn.Doc("41");
            Assert.Contains("\"啟動時間\": \"2026/12/18 09:00:00\"", doc);
            Assert.Contains("\"多進場\": \"50\"", doc);
            Assert.Contains("\"account\": \"demo\"", doc);
        }

        [Fact]
        public async Task MarketOrderReachesTheExchangeAndARefusedOrderGivesNoId()
        {
            await StandIn.StartWorker("42", "{\"策略\":\"BDS\",\"模式\":\"實單\",\"交易貨幣\":\"BTC\"}");

            string id = await Global.agent.DoMarketOrder(new ClsOrder { coin = "BTC", basecoin = "USDT", qty = -0.03m });
            Assert.Matches(@"^\d+$", id);
            Assert.Equal("", await Global.agent.DoMarketOrder(new ClsOrder { coin = "BTC", basecoin = "USDT", qty = 0.005m }));
            StandIn.Console.WaitFor("DoMarketOrder exception: code=");
        }
    }
}
