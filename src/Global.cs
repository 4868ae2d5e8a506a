/*
 * Process-wide static state for the worker: shared service instances, fixed identifiers, runtime
 * flags, and trading values derived from the active strategy and account. Other classes read and
 * write these fields directly. workStrategy and Log stay null until startup code assigns them, and
 * the derived properties fall back to defaults until then. The logging helpers write to the
 * console, and also to log4net once Log is set; Error shuts the worker down through
 * Program.ProgramExit.
 */
using Coinbase.Pro.Models;
using log4net;
using System;

namespace calbeTia {
    public class Global {

        /// <summary>
        /// Each instance is created once, during type initialization, and shared by every caller;
        /// readonly only blocks reassigning the field, not changing the object.
        /// </summary>
        public static readonly ClsAccount account = new ClsAccount();
        public static readonly ClsAgent agent = new ClsAgent();
        public static readonly ClsAuth auth = new ClsAuth();
        public static readonly ClsChannel channel = new ClsChannel();
        public static readonly ClsFirestore firestore = new ClsFirestore();
        public static readonly ClsMonitor monitor = new ClsMonitor();
        public static readonly ClsSetting setting = new ClsSetting();

        public const bool KEEP_CHANNEL = false;
        public const string agentId = "srUqzcKq";
        public const string projectId = "your-project-id";
        public const string topicServer = "serverQ";
        public const string topicClient = "clientQ";

        public static string subscriptionId = "";
        public static bool systemReady = false;
        public static bool limitOrderEnabled = false;
        public static TimeSpan restartTime = new TimeSpan(23, 35, 10);

        public static StgBase workStrategy = null;

        public static ILog Log = null;

        public const string manualQuote = "MANUAL_QUOTE";

        public static string[] quoteSymbols;

        /// <summary>
        /// Recomputed on every read, so it follows whichever coin the current strategy trades.
        /// </summary>
        public static decimal unitSize => setting.GetUnit(tradeCoin);
        /// <summary>
        /// Only a strategy trading BTC gets 0.1; ETH, any other coin, or no strategy yet all give
        /// 0.01.
        /// </summary>
        public static decimal tradePrecision => (workStrategy != null && workStrategy.交易貨幣 == "BTC") ? 0.1m : 0.01m;
        public static string tradeCoin => workStrategy?.交易貨幣 ?? "ETH";
        public static string baseCoin => (account.BaseCoin == null) ? "USDT" : account.BaseCoin;
        public static bool premiumIndex => workStrategy?.PremiumIndex ?? false;

        internal static string GetVersion() {
            var version = typeof(Program).Assembly.GetName().Version;
            DateTime baseDate = new DateTime(2000, 1, 1);
            // The assembly build number is treated as a count of days after the base date. The
            // revision is zero-padded to five digits, so revision 42 shows as 00042.
            var dtBuild = baseDate.Add(new TimeSpan(TimeSpan.TicksPerDay * version.Build));
            string versionString = $"v{dtBuild:yy.MM.dd}.{version.Revision:00000}";
            return versionString;
        }

        public static void AddInfo(string msg) {
            Console.WriteLine($"[worker-{auth.workerId,3}] {DateTime.Now:HH:mm:ss} {msg}");
            if (Log != null) Log.Info(msg);
        }

        public static void Error(string fmt, params object[] args) {
            string msg = string.Format(fmt, args);
            Console.WriteLine($"Error: {msg}");
            if (Log != null) Log.Info(msg);
            Program.ProgramExit(-1);
        }

        internal static void Assert(bool flag, string msg) {
            // msg is passed to string.Format as the format string, so any literal braces in it
            // must be doubled.
            if (!flag) Error(msg);
        }
    }
}
