/*
 * Defines a single-item strategy driven by a premium index alongside the shared enums used by both
 * strategies. ExecQuote caches ordinary trade quotes in _last_qe and acts only when a PINDEX quote
 * arrives. It then runs the base handling on the cached trade quote and sizes one position from
 * the spread between the PINDEX quote's price and price2. Start guarantees the item list holds
 * exactly one item, which the sti property reads. Sizing comes from 計算口數; in leverage mode it
 * converts capped capital into whole units.
 */
using System;
using System.Linq;
using System.Threading.Tasks;


namespace calbeTia
{
    public class StgItemPIndex : StgItemBase
    {
        /// <summary>
        /// Excluded from JSON serialization and hidden from property grids.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.ComponentModel.Browsable(false)]

        public StgPIndex stg => this.xStg as StgPIndex;

        public StgItemPIndex()
        {
            幣別 = enum貨幣2.USDT;
            啟動時間 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            下單數 = 0;
            部位 = 0;
        }
    }

    /// <summary>
    /// Order matters to StgBDS: 0 means no weekday filter, 1–7 map to DayOfWeek through % 7, and
    /// 每n分 switches it to minute-interval mode.
    /// </summary>
    public enum enum日周期
    {
        每天,
        星期一,
        星期二,
        星期三,
        星期四,
        星期五,
        星期六,
        星期日,
        每n分
    }

    public enum enum貨幣
    {
        BTC,
        ETH
    }

    public enum enum貨幣2
    {
        BTC,
        ETH,
        USDT
    }

    public enum enum策略方向
    {
        多空都作,
        只作多,
        只作空
    }

    public enum enum出場濾網
    {
        無,
        低於M日均價,
        低於N日低價,
        低於M日均價且N日低價,
        低於M日均價或N日低價
    }

    public enum enum狀態
    {
        空手,
        作多,
        作空,
        停止,
        策略
    }

    public enum enum部位管理
    {
        固定金額,
        固定口數,
        槓桿
    }

    public enum enum交易周期
    {
        日,
        分
    }

    public enum enum中線原則
    {
        遇中線出場,
        遇中線不出場
    }

    public class StgPIndex : StgBase
    {
        public enum交易周期 交易周期 { get; set; }
        public int 進場小時 { get; set; }
        public int 每N分 { get; set; }
        public int 分偏移 { get; set; }
        public enum策略方向 策略方向 { get; set; }
        public string 正價差空 { get; set; }
        public string 逆價差多 { get; set; }
        public enum中線原則 中線原則 { get; set; }
        public decimal 最大金額 { get; set; }
        public decimal 最小金額 { get; set; }
        public decimal 停利金額 { get; set; }
        public decimal 部位調整門檻 { get; set; }
        public override bool PremiumIndex => true;

        /// <summary>
        /// Returns null when the list is empty; Start prevents that by creating the item.
        /// </summary>
        StgItemPIndex sti
        {
            get
            {
                if (listStgItem.Count == 0)
                    return null;
                else
                    return listStgItem[0] as StgItemPIndex;
            }
        }

        public StgPIndex()
        {
            版本 = "v24.07.05";
            交易周期 = enum交易周期.分;
            進場小時 = 0;
            每N分 = 15;
            分偏移 = 0;
            策略方向 = enum策略方向.只作多;
            正價差空 = "20";
            逆價差多 = "5";
            中線原則 = enum中線原則.遇中線不出場;
            停利金額 = 0m;
            部位調整門檻 = 0.1m;
        }

        QuoteEntry _last_qe = null;
        /// <summary>
        /// Count of consecutive non-PINDEX quotes. It is reset only when a PINDEX quote arrives.
        /// </summary>
        int _no_index = 0;

        public override void Start()
        {
            base.Start();
            if (listStgItem.Count == 0)
            {
                // Created with price 0; entry prices are set when a trade happens.
                CreateStgItem(DateTime.Now, 0);
            }
            else if (listStgItem.Count > 1)
            {
                listStgItem.RemoveRange(1, listStgItem.Count - 1);
            }
            _last_qe = null;
            _no_index = 0;
        }

        public override async Task ExecQuote(QuoteEntry qe)
        {
            if (qe.symbol != "PINDEX")
            {
                _last_qe = qe;
                _no_index++;
                // From the fourth quote in a row without PINDEX, every further quote repeats the
                // notice and the reconnect, until a PINDEX quote resets the count.
                if (_no_index >= 4)
                {
                    var err = $"No PINDEX(n={_no_index}), Reconnect...";
                    Global.AddInfo(err);
                    await Global.monitor.SendMessage(err);
                    await ClsUtil.TeleString(err);
                    await Global.agent.DoCoinbaseReconnect();
                }
                return;
            }

            _no_index = 0;
            // Nothing runs until at least one trade quote has been cached, because prices and
            // fills come from _last_qe, not from the index quote.
            if (_last_qe != null)
            {
                await base.ExecQuote(_last_qe);
                await 執行單一策略(qe, _last_qe);
            }
        }

        async Task 執行單一策略(QuoteEntry qref, QuoteEntry qe)
        {
            if (sti.狀態 == enum狀態.停止) return;

            var capital = 計算浮動淨值(qe.price);
            // The capital checks apply only while holding. Either one marks the item 停止, which
            // forces the position to zero below.
            if (sti.部位 != 0)
            {
                if (capital <= 0)
                {
                    Global.AddInfo($"({qe.timestamp:yyyy-MM-dd HH:mm:ss}) 停損 capital={capital}");
                    sti.狀態 = enum狀態.停止;
                    sti.出場 = "停損";
                }
                else if (停利金額 > 0 && capital >= 停利金額)
                {
                    Global.AddInfo($"({qe.timestamp:yyyy-MM-dd HH:mm:ss}) 停利 capital={capital} >= {停利金額}");
                    sti.狀態 = enum狀態.停止;
                    sti.出場 = "停利";
                }
            }

            // A stopped item skips the timing check, so it flattens on the next PINDEX quote
            // whatever the time.
            if (!IsQuoteTime(qref.timestamp) && sti.狀態 != enum狀態.停止) return;

            Global.AddInfo($"({qref.timestamp:yyyy-MM-dd HH:mm:ss}) <{qref.symbol}>={qref.price - qref.price2} ({qref.price}, {qref.price2})");

            var 價差 = qref.price - qref.price2;
            var v正價差空 = PctOrPt(qref.price2, 正價差空);
            // Negated, so the long trigger is a spread below minus the 逆價差多 threshold.
            var v逆價差多 = -PctOrPt(qref.price2, 逆價差多);

            int pos = sti.部位;
            int new_pos = pos;
            bool trig = false;
            if (sti.狀態 == enum狀態.停止)
            {
                new_pos = 0;
            }
            else if (價差 > v正價差空)
            {
                trig = true;
                // When the direction forbids the signalled side, the signal closes the position
                // instead of reversing it.
                new_pos = (策略方向 == enum策略方向.只作多) ? 0 : -1;
            }
            else if (價差 < v逆價差多)
            {
                trig = true;
                new_pos = (策略方向 == enum策略方向.只作空) ? 0 : 1;
            }
            else if (中線原則 == enum中線原則.遇中線出場)
            {
                if (價差 >= 0 && pos > 0) new_pos = 0;
                if (價差 <= 0 && pos < 0) new_pos = 0;
            }

            // Nothing to do unless the direction changes or a pending adjustment (部位即時調整) asks for
            // resizing.
            if (pos == new_pos && 部位即時調整 == 0) return;

            decimal 原下單量 = sti.下單數 * pos;
            decimal 新下單口數 = 計算口數(capital, qe.price);
            decimal 新下單量 = 新下單口數 * new_pos;

            decimal 新交易價格 = qe.price;
            // Signed change in units. For example, long 3 units (pos 1, 下單數 3) with a short signal
            // sized 4 gives 新下單量 -4 and 口數 -7.
            decimal 口數 = 新下單量 - 原下單量;

            Global.AddInfo($"浮動淨值: {capital}, 下單口數: {口數}, {原下單量} -> {新下單量}");
            if (口數 == 0) return;

            if (pos == new_pos && 部位即時調整 > 1)
            {
                if (Math.Abs(新下單量) < Math.Abs(原下單量))
                {
                    // A same-side reduction is skipped when it is smaller than 部位調整門檻 of the
                    // current size. For example, a 20-unit holding with 0.1 ignores a reduction of
                    // 1 (< 2).
                    var 門檻口數 = Math.Abs(原下單量) * 部位調整門檻;
                    if (Math.Abs(口數) < 門檻口數)
                    {
                        Global.AddInfo($"口數({Math.Abs(口數)}) < 門檻口數({門檻口數})，不減碼");
                        return;
                    }
                }
                else
                {
                    if (!trig)
                    {
                        Global.AddInfo($"沒有價差訊號，不加碼");
                        return;
                    }
                }
            }

            // Consumes one pending adjustment per executed change.
            if (部位即時調整 > 0) 部位即時調整 -= 1;
            sti.下單數 = 新下單口數;
            sti.部位 = new_pos;
            var tr = PrepareTrade口數(sti, 交易貨幣, 口數,
                qe, 新下單量 == 0 ? "平" : 口數 > 0 ? "作多" : "作空", 0);

            if (tr != null)
            {
                // The trade is started but not awaited yet, so the cash bookkeeping and any price
                // delay run while it executes.
                var doTradeTask = DoExecTrade(tr);
                現金部位 -= 口數 * 新交易價格 * Global.unitSize;
                // The cost is 交易成本 percent of absolute notional. For example, 2 units × 60000 ×
                // 0.001 = 120 at 0.1 costs 0.12.
                現金部位 -= Math.Abs(口數) * 新交易價格 * Global.unitSize * 交易成本 * 0.01m;
                更新資金淨值(新交易價格);

                // When the index quote and the cached trade quote fall in different minutes, the
                // record is repriced with the trade quote cached 3 seconds later.
                if (qref.timestamp.Minute != qe.timestamp.Minute)
                {
                    await Task.Delay(3000);
                    qe = this._last_qe;
                    var old_price = tr.價格;
                    tr.價格 = qe.price;
                    tr.時間 = qe.timestamp.ToString("yyyy/MM/dd HH:mm:ss");
                    Global.AddInfo($"price delay adjust: {old_price} -> {qe.price}");
                }

                if (sti.狀態 != enum狀態.停止)
                {
                    sti.狀態 = sti.部位 > 0 ? enum狀態.作多 : sti.部位 < 0 ? enum狀態.作空 : enum狀態.空手;
                }
                if (sti.部位 != 0) sti.進場價 = qe.price;

                // Saved once before the order completes and once after, so the state is stored
                // even while the order is pending.
                await StoreItemsAndTrades();
                await doTradeTask;
                await StoreItemsAndTrades();
                Global.AddInfo($"Change position from {原下單量} to {新下單量}");
            }
        }

        bool IsQuoteTime(DateTime ts)
        {
            // Normalizes the settings in place: 每N分 is at least 1, and 分偏移 ≥ -每N分 is brought into
            // 0..每N分-1. For example, -1 with 15 becomes 14.
            每N分 = Math.Max(1, 每N分);
            分偏移 = (分偏移 + 每N分) % 每N分;

            switch (交易周期)
            {
                case enum交易周期.日:
                    return ts.Hour == 進場小時 && ts.Minute == 0;

                case enum交易周期.分:
                    // With 15 and offset 14, 09:14 gives 554 % 15 == 14, which is true. Every
                    // quote inside the matching minute passes.
                    return (ts.Hour * 60 + ts.Minute) % 每N分 == 分偏移;
            }

            return false;
        }

        protected override decimal 計算口數(decimal capital, decimal price)
        {
            if (部位管理 == enum部位管理.槓桿)
            {
                if (price == 0)
                    return 1;
                else
                {
                    var unitSize = Global.unitSize;
                    // Leverage sizing: capital × 槓桿倍數, capped by 最大金額 when it is > 0 and raised to
                    // at least 最小金額, then floored to whole units. For example, 1000 × 3 = 3000,
                    // capped at 2000; at price 50000 and unitSize 0.001 that gives 40.
                    var val = capital * 槓桿倍數;
                    if (最大金額 > 0) val = Math.Min(val, 最大金額);
                    val = Math.Max(val, 最小金額);
                    return (int)Math.Floor(val / (price * unitSize));
                }
            }
            else
            {
                return base.計算口數(capital, price);
            }
        }
    }
}
