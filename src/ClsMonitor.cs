/*
 * Handles the worker's outgoing status messages and incoming commands over Pub/Sub. loopForever
 * waits 15 seconds, sets Global.systemReady so RunCommand stops dropping commands, stores the
 * strategy time and announces that the worker is running. It then wakes about once a second and
 * sends a running status again whenever nothing has gone out through Send for 60 seconds. Send
 * records _lastSend and publishes a command word plus JSON through one publisher, built on first
 * use, on the server topic. Quotes are not published but overwrite a per-worker file on disk.
 * RunCommand splits each incoming line into a command word and the rest, and dispatches to the
 * stop, query, quote and order handlers.
 */
using CryptoExchange.Net.Objects;
using Google.Cloud.Firestore;
using Google.Api.Gax;
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace calbeTia
{
    public class ClsMonitor
    {
        /// <summary>
        /// Set only by Send; SendMessage publishes without touching it, so a plain message does not
        /// delay the next keep-alive.
        /// </summary>
        DateTime _lastSend;
        /// <summary>
        /// Created by the first SendString call and reused after that; the topic name computed on
        /// later calls has no effect once the publisher exists.
        /// </summary>
        PublisherClient _publisher = null;

        public async Task loopForever()
        {
            // Until systemReady is set below, RunCommand drops every command it receives.
            await Task.Delay(15000);
            Global.AddInfo("-----------------------------------------------");
            Global.AddInfo("okxWorker-"+Global.auth.workerId+" is ready. Press Ctrl-C to break.");
            Global.AddInfo("version: " + Global.GetVersion());
            Global.AddInfo("-----------------------------------------------");

            Global.systemReady = true;  // previous recover done.
            await Global.workStrategy.StoreTime();

            await SendRunning();

            int loop = 0;

            while (true)
            {
                // Every 67th pass forces a garbage collection; with the 1003 ms delay plus send
                // time, that is a little more than once every 67 seconds.
                if (++loop % 67 == 0)
                {
                    DisplayMemoryUsage();
                }

                await SendAlive();
                await Task.Delay(1003);
            }
        }

        void DisplayMemoryUsage()
        {
            GC.Collect();
        }

        public async Task SendString(string msg)
        {
            TopicName topicName = TopicName.FromProjectTopic("galroza-server", Global.topicServer);
            if (_publisher==null) _publisher = await new PublisherClientBuilder { TopicName = topicName, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            await _publisher.PublishAsync(msg);         
        }


        /// <summary>
        /// client 要透過 channel 傳送資料給 server
        /// </summary>
        /// <param name="command"></param>
        public async Task Send<T>(string cmd, T data)
        {
            // _lastSend is set before publishing, so even a failed publish delays the next
            // keep-alive by 60 seconds.
            _lastSend = DateTime.Now;
            string msg = JsonConvert.SerializeObject(data);
            // The message format is the command word, one space, then the JSON, for example worker
            // {"id":...}. The computed position property is serialized as well.
            await SendString(cmd + " " + msg);
        }


        public async Task SendRunning()
        {
            await SendStatus("notify", "running");
        }


        public async Task SendQuoteToDisk<T>(string cmd, T data)
        {
            // Despite the method's name, nothing is published: FileMode.Create truncates the file
            // on every call, so Quotes/Worker-{id}.quote always holds only the latest serialized
            // package.
            string qfile = "Quotes/Worker-" + Global.auth.workerId + ".quote";
            string msg = JsonConvert.SerializeObject(data);
            if (!System.IO.Directory.Exists("Quotes"))
                System.IO.Directory.CreateDirectory("Quotes");

            using (FileStream stream = new FileStream(qfile, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(stream))
                {
                    await sw.WriteLineAsync(msg);
                }
            }
        }


        public async Task SendStatus(string action, string status)
        {
            var ts  = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff");
            // capital falls back to 0 while no strategy is loaded.
            var pkg = new ClsPackage() {
                id        = Global.auth.workerId,   // worker 的 id
                server    = Global.auth.serverId,   // 這批 worker 所屬的 server 
                action    = action,                 // 可以是 open, close, message
                status    = status,                 // 執行狀態，可以是 filled, error
                timestamp = ts,
                capital   = Global.workStrategy?.資金淨值 ?? 0.0M,
            };
            await Send<ClsPackage>("worker", pkg);
        }

        private async Task SendAlive()
        {
            // Compares local times. Together with the loop's one-second delay, this sends a
            // running notice about once a minute while nothing else is sent.
            if (DateTime.Now > _lastSend + TimeSpan.FromSeconds(60))
            {
                await SendRunning();
                Global.AddInfo("Send notify.");
            }
        }

        public async Task SendQuote(QuoteEntry qe)
        {
            var pkg = new ClsPackage()
            {
                id = Global.auth.workerId,   // worker 的 id
                server = Global.auth.serverId,   // 這批 worker 所屬的 server 
                action = "quote",                 // 可以是 quote/open, quote, message
                status = "running",                 // 執行狀態，可以是 filled, error
                capital = Global.workStrategy?.資金淨值 ?? 0.0M,
                qe = qe,
                timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"),
            };
            await SendQuoteToDisk<ClsPackage>("worker", pkg);
        }

        public async Task SendMessage(string info)
        {
            // Publishes straight through SendString, so _lastSend is not changed; the text has the
            // form msg [worker-id] serverId info.
            await SendString($"msg [worker-{Global.auth.workerId}] {Global.auth.serverId} {info}");
        }

        /// <summary>
        /// 收到的 command line
        /// 命令 參數 參數
        /// 我們這邊把 command line 拆成
        /// command, para, 剩下的跟 command line 一樣
        /// </summary>
        /// format: command parameter data
        /// "query", "worker|all"
        /// "order", workerId({SN}), action("BUY|SELL"), amount("100")
        public async Task RunCommand(string cmdline)
        {
            try
            {
                if (!Global.systemReady)
                {
                    Global.AddInfo("Drop " + cmdline);
                    return;
                }

                // Splits into at most two parts: the first word and everything after the first
                // space. A line with no space leaves only cmd[0], so stop, query, quote or order
                // without an argument throws IndexOutOfRangeException, which the catch below logs.
                string[] cmd = cmdline.Split(' ', 2);
                switch (cmd[0])
                {
                    case "stop":
                        CmdStop(cmd[1]);
                        break;
                    case "query":
                        await CmdQuery(cmd[1]);
                        break;
                    case "quote":
                        await CmdQuote(cmd[1]);
                        break;
                    case "order":
                        await CmdOrder(cmd[1]);
                        break;
                    case "start":
                    // start and logReq are accepted and ignored without being logged.
                    case "logReq":
                        break;
                    default:
                        Global.AddInfo("Unknown command: " + cmdline);
                        break;
                }
            }
            catch (Exception ex)
            {
                Global.AddInfo("RunCommand " + cmdline + " failed. Exception: " + ex.Message);
            }
        }

        void CmdStop(string workerId)
        {
            workerId = workerId.Trim();
            // Stops only for worker- followed by exactly this worker's id, for example worker-7
            // when workerId is 7; any other argument is ignored silently.
            if (!workerId.StartsWith("worker-")) return;
            string myId = workerId.Substring(7);
            if (myId != Global.auth.workerId) return;
            Global.AddInfo("Receive stop command.");
            Program.ProgramExit(0);
        }

        async Task CmdQuery(string param)
        {
            // Only worker or all get a reply, which is a new running status on the server topic.
            if (param=="worker" || param=="all") { 
                await SendRunning();
            }
        }


        async Task CmdQuote(string sp)
        {
            StgBase stg = Global.workStrategy;
            if (stg == null) return;
            // A manual price applies only to a strategy whose Server equals Global.manualQuote.
            // decimal.Parse uses the current culture and throws on bad text; RunCommand's catch
            // handles that.
            if (stg.Server != Global.manualQuote) return;
            decimal price = decimal.Parse(sp);

            QuoteEntry qe = new QuoteEntry();
            qe.symbol = stg.交易貨幣 + "USDT";
            qe.price = price;
            qe.timestamp = DateTime.Now.AddHours(-8.0);

            await stg.ExecQuote(qe);
        }


        async Task CmdOrder(string sp)
        {
            StgBase stg = Global.workStrategy;
            if (stg == null) return;
            // Split() with no arguments splits on whitespace and keeps empty entries, so the text
            // must be exactly three tokens with single spaces, for example worker-7 BUY 2. An
            // int.Parse failure propagates to RunCommand's catch.
            string[] cmds = sp.Split();
            if (cmds.Length != 3) return;
            string workerId = cmds[0];
            string bs = cmds[1];
            int amount = int.Parse(cmds[2]);

            // 不是送給自己的
            if (!workerId.StartsWith("worker-")) return;
            string id = workerId.Substring(7);
            if (id != Global.auth.workerId) return;
            if (bs != "BUY" && bs != "SELL") return;
            if (amount <= 0) return;

            // 只有實單才能手動下單
            if (stg.模式 != "實單") return;

            ClsTradeRecord tr = new ClsTradeRecord();
            // The trade number is one more than the current list length. The price is
            // LatestQuotePrice[0], and the quantity is Global.unitSize times the lot count, so a
            // unitSize of 0.1 with amount 3 gives 0.3.
            tr.編號 = stg.listTrade.Count + 1;
            tr.模式 = stg.模式;
            tr.子策略 = 1;
            tr.時間 = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            tr.動作 = bs;
            tr.口數 = amount;
            tr.幣別 = stg.交易貨幣;
            tr.基礎貨幣 = stg.基礎貨幣;
            tr.數量 = Global.unitSize * tr.口數;
            tr.價格 = stg.LatestQuotePrice[0];
            tr.狀態 = "手動下單";
            tr.OrderId = "";

            tr.AddInfo();
            // The record is added to the trade list before DoOkxOrder is awaited, so it stays in
            // the list even if placing the order throws.
            stg.listTrade.Add(tr);

            await stg.DoOkxOrder(tr);
        }
    }

    /// <summary>
    /// Payload of the worker's outgoing messages. Newtonsoft serializes every public property,
    /// including the computed position, both in Send and in SendQuoteToDisk.
    /// </summary>
    public class ClsPackage
    {
        /// <summary>
        /// Channel 裡面的 id, 在 Start 時會給
        /// </summary>
        public string? id { get; set; }
        /// <summary>
        /// 只有 online 時才給，如 "s001"
        /// </summary>
        public string? server { get; set; }
        /// <summary>
        /// UTC 時間。
        /// </summary>
        public string? timestamp { get; set; }
        public string? action { get; set; }
        public string? status { get; set; }
        public decimal position 
        { 
            // Read at serialization time from the current strategy's 總口數, or 0 when no strategy is
            // loaded; the property has no setter.
            get { 
                    StgBase? stg = Global.workStrategy;
                    return stg?.總口數 ?? 0.0M;
            } 
        }
        public decimal capital { get; set; }
        public string? messsage { get; set; }
        public double value { get; set; }

        public QuoteEntry? qe { get; set; }
    }

}
