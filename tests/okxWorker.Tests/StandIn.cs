using System.Diagnostics;
using System.Text;
using calbeTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace okxWorker.Tests
{
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn> { }

    /// <summary>
    /// Runs the stand-in server for every test, collects what it prints (the serverQ messages) and
    /// what the in-process worker prints.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public static readonly string Root = FindRoot();
        static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        public static readonly Lines Console = new Lines();
        readonly Process _server;
        public readonly Lines ServerQ = new Lines();

        public StandIn()
        {
            Environment.SetEnvironmentVariable("PUBSUB_EMULATOR_HOST", "localhost:8085");
            System.Console.SetOut(Console);
            _server = Run(Path.Combine(Root, "stubs/Server/bin", Config, "net10.0/standin-server.dll"), "", Root, ServerQ);
            ServerQ.WaitFor("Stand-in server", 30);
        }

        public void Dispose() => _server.Kill(true);

        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "okxWorker.slnx"))) dir = Path.GetDirectoryName(dir)!;
            return dir;
        }

        /// <summary>
        /// Types a line on the stand-in server's standard input: a command or a market feed line.
        /// </summary>
        public void Send(string line)
        {
            _server.StandardInput.WriteLine(line);
            _server.StandardInput.Flush();
        }

        public static string Ms(DateTime t) => new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeMilliseconds().ToString();

        public void Okx(DateTime t, decimal price) => Send("{\"arg\":{\"channel\":\"tickers\",\"instId\":\"BTC-USDT-SWAP\"},\"data\":[{\"instId\":\"BTC-USDT-SWAP\",\"last\":\"" + price + "\",\"ts\":\"" + Ms(t) + "\"}]}");

        public void Binance(string symbol, DateTime t, decimal price) => Send("{\"e\":\"aggTrade\",\"s\":\"" + symbol + "\",\"p\":\"" + price + "\",\"T\":" + Ms(t) + "}");

        public void Coinbase(DateTime t, decimal price) => Send("{\"type\":\"ticker\",\"product_id\":\"BTC-USD\",\"price\":\"" + price + "\",\"time\":\"" + t.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\"}");

        /// <summary>
        /// A data folder for the Firestore stand-in and log4net.xml, copied into a new temporary folder,
        /// with StgPool/&lt;id&gt; running the given stg map.
        /// </summary>
        public static string NewFolder(string id, string stg, string account = null)
        {
            string dir = Directory.CreateTempSubdirectory("okxWorker-").FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs/data"), "*.json", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(dir, "data", Path.GetRelativePath(Path.Combine(Root, "stubs/data"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
            File.Copy(Path.Combine(Root, "src/log4net.xml"), Path.Combine(dir, "log4net.xml"));
            File.WriteAllText(Path.Combine(dir, $"data/StgPool/{id}.json"), $"{{\"account\":\"{account ?? "demo"}\",\"stg\":{stg},\"items\":[],\"trades\":[]}}");
            return dir;
        }

        /// <summary>
        /// Starts the built okxWorker as a user would, in a folder made by NewFolder.
        /// </summary>
        public static Process RunWorker(string dir, string args, Lines output) =>
            Run(Path.Combine(Root, "src/bin", Config, "net10.0/okxWorker.dll"), args, dir, output);

        static Process Run(string dll, string args, string dir, Lines output)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
            {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            info.Environment["FIRESTORE_DATA"] = "data";
            var process = Process.Start(info)!;
            process.OutputDataReceived += (_, e) => { if (e.Data != null) output.WriteLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) output.WriteLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Loads and starts worker id from a new folder the way Program.Main does, in this process;
        /// the stand-in's 15 s wait for ready is left out.
        /// </summary>
        public static async Task StartWorker(string id, string stg, bool login = true)
        {
            Directory.SetCurrentDirectory(NewFolder(id, stg));
            Environment.SetEnvironmentVariable("FIRESTORE_DATA", "data");
            Global.auth.SetIds(id, "s001");
            Global.firestore.Initialize();
            await Global.firestore.LoadWorkerData(id);
            Global.workStrategy.啟動時間 = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            Global.workStrategy.Start();
            if (login) await Global.agent.DoLogin(Global.account);
            Global.systemReady = true;
        }

        /// <summary>
        /// Logs out and forgets the strategy, which a new strategy's constructor would otherwise read.
        /// </summary>
        public static async Task StopWorker()
        {
            await Global.agent.DoLogout();
            Global.systemReady = false;
            Global.workStrategy = null;
        }

        public static string Doc(string id) => File.ReadAllText($"data/StgPool/{id}.json");
    }

    /// <summary>
    /// Lines written by a process or to the console, kept for WaitFor.
    /// </summary>
    public class Lines : TextWriter
    {
        readonly List<string> _lines = new List<string>();
        readonly StringBuilder _line = new StringBuilder();
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (_lines)
            {
                if (value == '\n') { _lines.Add(_line.ToString()); _line.Clear(); }
                else if (value != '\r') _line.Append(value);
            }
        }

        public int Count { get { lock (_lines) return _lines.Count; } }

        public List<string> Since(int start) { lock (_lines) return _lines.Skip(start).ToList(); }

        /// <summary>
        /// The first line from start on that contains text; fails after the timeout.
        /// </summary>
        public string WaitFor(string text, int seconds = 10, int start = 0)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                var line = Since(start).FirstOrDefault(l => l.Contains(text));
                if (line != null) return line;
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException($"No line with '{text}' in {seconds} s:\n" + string.Join("\n", Since(start)));
        }
    }
}
