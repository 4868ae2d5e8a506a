/*
 * Entry point that starts a worker from two arguments: a worker id and a server id. Main
 * authenticates, loads the worker's data, starts the strategy, logs the account in, then listens
 * on the channel and runs the monitor loop. Any exception is printed, and Main then returns.
 */
using System;
using System.Threading.Tasks;

namespace calbeTia
{
    public class Program {
        static void Usage() {
            Console.WriteLine("Usage:");
            Console.WriteLine("  okxWorker.exe workerId serverId");
            Environment.Exit(-1);
        }

        public static async Task Main(string[] args) {
            try {
                Console.CancelKeyPress += Console_CancelKeyPress;

                if (args.Length != 2) Usage();

                // Credentials are set up before the ids and Firestore. Loading the worker data
                // must leave Global.workStrategy set, because the lines after it dereference it.
                Global.auth.GoogleCredential();
                Global.auth.SetIds(args[0], args[1]);

                Global.firestore.Initialize();
                await Global.firestore.LoadWorkerData(Global.auth.workerId);
                Global.workStrategy.啟動時間 = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                Global.workStrategy.Start();

                await Global.agent.DoLogin(Global.account);

                await Global.channel.Listen();
                await Global.monitor.loopForever();
            }
            catch (Exception e) {
                Console.WriteLine($"Exception: {e.Message}");
            }
        }

        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e) {
            Global.AddInfo("Ctrl-C is pressed.");
            ProgramExit(0);
        }

        public static void ProgramExit(int code) {
            // Each cleanup step is waited on in turn: logout, then subscription removal unless
            // KEEP_CHANNEL is set, then the stop notice.
            Global.agent.DoLogout().Wait();
            if (!Global.KEEP_CHANNEL) Global.channel.RemoveSubscription().Wait();
            Global.monitor.SendStatus("notify", "stop").Wait();
            Global.AddInfo("Stop Worker.");
            // The delay task is not awaited, so ProgramExit returns to its caller and the process
            // ends about one second later.
            _ = DelayExit(code);
        }

        public static async Task DelayExit(int code) {
            await Task.Delay(1000);
            Environment.Exit(code);
        }
    }
}
