using System;
using System.Collections.Generic;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;

namespace calbeTia
{
    public class ClsBroker
    {
        protected ClsAgent _agent;
        protected ClsAccount _account;
        public int timeoutCount;
        protected object _lock執行報價 = new Object();

        public ClsBroker(ClsAgent agent, ClsAccount account)
        {
            _agent = agent;
            _account = account;
            timeoutCount = 0;
        }

        #region function

        public virtual async Task<bool> DoLogin()
        {
            await Task.Delay(0);
            return true;
        }

        public virtual async Task DoLogout()
        {
            await Task.Delay(0);
        }

        public virtual async Task DoKeepAlive()
        {
            await Task.Delay(0);
        }

        public virtual async Task DoCoinbaseConnect()
        {
            await Task.Delay(0);
        }

        #endregion

        #region broker.cs 介面

        public virtual void 執行報價(QuoteEntry qe)
        {
            timeoutCount = 0;
            lock (_lock執行報價)
            {
                Global.workStrategy?.DoQuote(qe);
            }
        }

        public virtual async Task<List<QuoteEntry>> apiKlineChuck(string symbol, DateTime dt1, DateTime dt2)
        {
            await Task.Delay(0);
            return null;
        }

        public virtual async Task<string> DoMarketOrder(ClsOrder order)
        {
            await Task.Delay(0);
            return "";
        }

        public virtual async Task<string> DoSmartLimitOrder(ClsOrder order) //智慧限價單
        {
            return await DoMarketOrder(order);
        }

        public virtual async Task<string> DoLimitOrder(ClsOrder order)
        {
            await Task.Delay(0);
            return "";
        }

        public virtual async Task DoCancelOrder(string symbol, string orderId)
        {
            await Task.Delay(0);
        }


        public virtual async Task DoRawMarketOrder(string symbol, decimal size)
        {
            await Task.Delay(0);
        }

        public virtual async Task DoSaveTradeRecord(string fileName)
        {
           await Task.Delay(0);
        }
        #endregion

    }

}
