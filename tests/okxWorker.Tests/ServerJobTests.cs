using System.Diagnostics;
using calbeTia;
using Xunit;

namespace okxWorker.Tests
{
    /// <summary>
    /// Channel commands, the watchdog, the heartbeat and Ctrl-C.
    /// </summary>
    [Collection("stand-in")]
    public class ServerJobTests(StandIn standIn) : IAsyncLifetime
    {
        public Task InitializeAsync() => Task.CompletedTask;
        public Task DisposeAsync() => StandIn.StopWorker();

        [Fact]
        public async Task CommandsQueryQuoteAndOrder()
        {
            await StandIn.StartWorker("81", "{\"策略\":\"BDS\",\"模式\":\"實單\",\"交易貨幣\":\"BTC\",\"Server\":\"MANUAL_QUOTE\"}");
            var stg = Global.workStrategy;
            var monitor = Global.monitor;
            int start = StandIn.Console.Count, sent = standIn.ServerQ.Count;

            Global.systemReady = false;
            await monitor.RunCommand("query all");
            StandIn.Console.WaitFor("Drop query all", 1, start);
            Global.systemReady = true;
            await monitor.RunCommand("query worker");
            Assert.Contains("\"action\":\"notify\",\"status\":\"running\"", standIn.ServerQ.WaitFor("\"id\":\"81\"", 10, sent));

            await monitor.RunCommand("quote 43000");
            Assert.Contains("\"price\":43000", await File.ReadAllTextAsync("Quotes/Worker-81.quote"));
            standIn.Okx(DateTime.UtcNow, 43100);
            for (int i = 0; i < 50 && stg.LatestQuotePrice[0] == 0; ++i) await Task.Delay(100);
            Assert.False(File.Exists("Quotes/Worker-81.quote") && File.ReadAllText("Quotes/Worker-81.quote").Contains("43100"));

            foreach (var ignored in new[] { "order worker-82 BUY 2", "order worker-81 HOLD 2", "order worker-81 BUY 0", "order worker-81 BUY", "start", "logReq", "stop worker-82" })
                await monitor.RunCommand(ignored);
            await monitor.RunCommand("order worker-81 BUY x");
            await monitor.RunCommand("hello");
            Assert.Empty(stg.listTrade);
            StandIn.Console.WaitFor("RunCommand order worker-81 BUY x failed.", 1, start);
            StandIn.Console.WaitFor("Unknown command: hello", 1, start);

            await monitor.RunCommand("order worker-81 SELL 2");
            var trade = Assert.Single(stg.listTrade);
            Assert.Equal(("手動下單", "SELL", 2m, 43100m), (trade.狀態, trade.動作, trade.口數, trade.價格));
            Assert.Matches(@"^\d+$", trade.OrderId);
            Assert.Contains("\"狀態\": \"手動下單\"", StandIn.Doc("81"));

            stg.模式 = "模擬單";
            stg.Server = "";
            await monitor.RunCommand("order worker-81 SELL 2");
            await monitor.RunCommand("quote 42000");
            Assert.Single(stg.listTrade);
            Assert.DoesNotContain("42000", await File.ReadAllTextAsync("Quotes/Worker-81.quote"));
        }

        [Fact]
        public async Task WatchdogReconnectsWithoutQuotesAndRestartsDaily()
        {
            await StandIn.StartWorker("91", "{\"策略\":\"BDS\",\"模式\":\"模擬單\",\"交易貨幣\":\"BTC\"}");
            int start = StandIn.Console.Count, sent = standIn.ServerQ.Count;

            for (int tick = 0; tick < 20; ++tick)
                await Global.agent.IncTimeout();
            StandIn.Console.WaitFor("Over 100 seconds ...", 1, start);
            StandIn.Console.WaitFor("LOGIN successfully.", 1, start);
            StandIn.Console.WaitFor("Reconnected.", 1, start);
            standIn.ServerQ.WaitFor("msg [worker-91] s001 Reconnected.", 10, sent);

            start = StandIn.Console.Count;
            Global.restartTime = DateTime.Now.TimeOfDay;
            await Global.agent.IncTimeout();
            StandIn.Console.WaitFor("RESTART and login again...", 1, start);
            StandIn.Console.WaitFor("策略 BDS:", 1, start);
            StandIn.Console.WaitFor("LOGIN successfully.", 1, start);
            Assert.Equal(new TimeSpan(23, 35, 10), Global.restartTime);
        }

        [Fact]
        public void HeartbeatAfterAMinuteAndCtrlCStops()
        {
            string dir = StandIn.NewFolder("35", "{\"策略\":\"BDS\",\"模式\":\"實單\",\"交易貨幣\":\"BTC\"}");
            var output = new Lines();
            using var worker = StandIn.RunWorker(dir, "35 s001", output);
            output.WaitFor("okxWorker-35 is ready.", 30);
            int sent = standIn.ServerQ.Count;
            output.WaitFor("Send notify.", 70);
            Assert.Contains("\"status\":\"running\"", standIn.ServerQ.WaitFor("\"id\":\"35\"", 10, sent));

            Process.Start("kill", $"-INT {worker.Id}")!.WaitForExit();
            Assert.True(worker.WaitForExit(15000));
            output.WaitFor("Ctrl-C is pressed.");
            output.WaitFor("LOGOUT successfully.");
            output.WaitFor("Stop Worker.");
            Assert.Contains("\"id\":\"35\"", standIn.ServerQ.WaitFor("\"status\":\"stop\"", 10, sent));
        }
    }
}
