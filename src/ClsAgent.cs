using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace calbeTia
{
    public class ClsAgent
    {
        protected ClsBroker _broker;
        object _localTimer;
        static bool _duringRestart = false;
        int aliveCount = 0;

        public ClsAgent() { _broker = null; }

        public bool IsLogin { get { return _broker != null; } }

        #region function

        public async Task DoLogin(ClsAccount account)
        {
            if (_broker != null) return;
            if (String.IsNullOrEmpty(account.APIKey) || String.IsNullOrEmpty(account.Secret))
            {
                Global.Error("API Key must be set first.");
                return;
            }

            _broker = new ClsBrokerOkx(this, account, account.Broker == "okx_test");

            bool login = await _broker.DoLogin();
            if (!login)
            {
                _broker = null;
                return;
            }

            var _ = Task.Run(() => Global.agent.StartTimer());
        }

        public async Task DoLogout()
        {
            if (_broker == null) return;

            Global.agent.StopTimer();
            await _broker.DoLogout();
            _broker = null;
        }

        public async Task DoKeepAlive()
        {
            if (_broker != null)
                await _broker.DoKeepAlive();
        }

        public async Task DoCoinbaseReconnect()
        {
            if (_broker != null)
                await _broker.DoCoinbaseConnect();
        }

        #endregion

        #region timer

        public async Task StartTimer()
        {
            if (_localTimer == null)
            {
                Global.AddInfo("Start watching timer.");
                object timer = _localTimer = new object();
                try
                {
                    while (_localTimer == timer)
                    {
                        await Task.Delay(5 * 1000);
                        await DoTimerTick();
                    }
                }
                catch (System.Exception ex)
                {
                    Global.AddInfo($"Timer exception: {ex.Message}");
                }
            }
        }

        public void StopTimer()
        {
            if (_localTimer != null)
            {
                Global.AddInfo("Stop watching timer.");
                _localTimer = null;
            }
        }

        private async Task DoTimerTick()
        {
            await IncTimeout();
            aliveCount = (aliveCount + 1) % 60;
            if (aliveCount == 0)
            {
                await DoKeepAlive();
            }
        }

        public async Task IncTimeout()
        {
            if (_broker == null)
                return;
            try
            {
                var secondsFromRestart = (DateTime.Now.TimeOfDay - Global.restartTime).TotalSeconds;
                if (Math.Abs(secondsFromRestart) < 6.0)
                {
                    if (!_duringRestart) // 重新登入
                    {
                        _duringRestart = true;
                        string msg = "RESTART and login again...";
                        Global.AddInfo(msg);
                        await DoLogout();
                        await Task.Delay(2000);
                        Global.workStrategy.Start();
                        await DoLogin(Global.account);
                        await Global.workStrategy.PreData();
                    }
                }
                else
                {
                    _duringRestart = false;
                    _broker.timeoutCount++;
                    int qt = _broker.timeoutCount;
                    if (qt >= 20)
                    {
                        _broker.timeoutCount = 0;
                        string msg = $"Over {qt * 5} seconds ...";
                        Global.AddInfo(msg);
                        await Global.monitor.SendMessage(msg);
                        await ClsUtil.TeleString(msg);
                        await DoLogout();
                        await Task.Delay(2000);
                        await DoLogin(Global.account);
                        msg = _broker != null ? "Reconnected." : "Failed to connect.";
                        Global.AddInfo(msg);
                        await Global.monitor.SendMessage(msg);
                        await ClsUtil.TeleString(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.AddInfo($"IncTimeout exception: {ex.Message}");
            }
        }

        #endregion

        #region broker.cs 介面

        public async Task<List<QuoteEntry>> apiKlineChuck(string symbol, DateTime dt1, DateTime dt2)
        {
            if (_broker != null)
            {

                return await _broker.apiKlineChuck(symbol, dt1, dt2);
            }
            return null;
        }
        public async Task<string> DoMarketOrder(ClsOrder order)
        {
            string orderId = "";
            if (order.qty != 0 && _broker != null)
            {
                orderId = await _broker.DoMarketOrder(order);
            }
            return orderId;

        }

        public async Task<string> DoSmartLimitOrder(ClsOrder order) //智慧限價單
        {
            string orderId = "";
            if (order.qty != 0 && _broker != null)
            {
                orderId = await _broker.DoSmartLimitOrder(order);
            }
            return orderId;
        }

        public async Task<string> DoLimitOrder(ClsOrder order)
        {
            string orderId = "";
            if (order.qty != 0 && _broker != null)
            {
                orderId = await _broker.DoLimitOrder(order);
            }
            return orderId;
        }

        public async Task DoCancelOrder(string symbol, string orderId)
        {
            if (!String.IsNullOrEmpty(orderId) && _broker != null)
            {
                await _broker.DoCancelOrder(symbol, orderId);
            }
        }

        public async Task DoSaveTradeRecord(string fileName)
        {
            if (_broker != null)
                await _broker.DoSaveTradeRecord(fileName);
        }

        #endregion

        public bool IsTradeCoin(string coin)
        {
            return Global.tradeCoin == coin;
        }

        public bool IsWorkSymbol(string symbol)
        {
            int m = symbol.Length;
            if (symbol.Substring(m - 4) != Global.account.BaseCoin)
                return false;
            string coin = symbol.Substring(0, m - 4);
            return IsTradeCoin(coin);
        }
    }
}
