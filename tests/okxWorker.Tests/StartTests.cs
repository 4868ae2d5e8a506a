using Xunit;

namespace okxWorker.Tests
{
    /// <summary>
    /// Start and stop through the built program, as a user runs it.
    /// </summary>
    [Collection("stand-in")]
    public class StartTests(StandIn standIn)
    {
        const string Bds = "{\"策略\":\"BDS\",\"模式\":\"實單\",\"交易貨幣\":\"BTC\",\"用戶\":\"tester\"}";

        [Fact]
        public void StartsReportsRunningAndStopsOnCommand()
        {
            string dir = StandIn.NewFolder("31", Bds);
            var output = new Lines();
            int sent = standIn.ServerQ.Count;
            using var worker = StandIn.RunWorker(dir, "31 s001", output);

            output.WaitFor("Listen to clientQ-worker-31", 30);
            standIn.Send("query all");
            output.WaitFor("Drop query all");
            output.WaitFor("okxWorker-31 is ready.", 30);
            Assert.Matches(@"version: v\d\d\.\d\d\.\d\d\.\d{5}", output.WaitFor("version: "));
            Assert.Contains("\"action\":\"notify\",\"status\":\"running\"", standIn.ServerQ.WaitFor("\"id\":\"31\"", 10, sent));
            string doc = File.ReadAllText(Path.Combine(dir, "data/StgPool/31.json"));
            Assert.Contains("啟動時間", doc);
            Assert.Contains("tester", doc);

            standIn.Send("stop worker-31");
            Assert.True(worker.WaitForExit(15000));
            Assert.Equal(0, worker.ExitCode);
            output.WaitFor("All symbols are unregistered.");
            output.WaitFor("Wait to remove channel clientQ-worker-31");
            Assert.Contains("\"id\":\"31\"", standIn.ServerQ.WaitFor("\"action\":\"notify\",\"status\":\"stop\"", 10, sent));

            var again = new Lines();
            using var second = StandIn.RunWorker(dir, "31 s001", again);
            again.WaitFor("Listen to clientQ-worker-31", 30);
            second.Kill();
            Assert.DoesNotContain(again.Since(0), l => l.Contains("existed"));
        }

        [Fact]
        public void StartRefusesMistakes()
        {
            string dir = StandIn.NewFolder("32", "{\"策略\":\"XYZ\"}");
            File.WriteAllText(Path.Combine(dir, "data/Account/nokey.json"), "{\"Broker\":\"okx\"}");
            File.WriteAllText(Path.Combine(dir, "data/StgPool/33.json"), "{\"account\":\"nokey\",\"stg\":" + Bds + ",\"items\":[],\"trades\":[]}");
            foreach (var (args, message) in new[] {
                ("32", "Usage:"),
                ("9 s001", "Cannot find stgid 9 in DB StgPool."),
                ("32 s001", "Invalid class name calbeTia.StgXYZ"),
                ("33 s001", "API Key must be set first."),
            })
            {
                var output = new Lines();
                using var worker = StandIn.RunWorker(dir, args, output);
                Assert.True(worker.WaitForExit(30000), args);
                output.WaitFor(message);
                Assert.DoesNotContain(output.Since(0), l => l.Contains("is ready"));
            }
        }
    }
}
