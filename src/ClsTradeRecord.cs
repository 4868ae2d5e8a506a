/*
 * Describes one order of a strategy: mode, side, lot count, quantity, price, fill data and status.
 * It can also write itself as a log line and as a dictionary for Firestore, built through a JSON
 * round trip.
 */
using Google.Type;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace calbeTia
{
    public class ClsTradeRecord
    {
        public int 編號 { get; set; }        // 交易編號，無意義
        public string? 模式 { get; set; }    // 「實單|模擬|回測」三選一
        public int 子策略 { get; set; }      // 實際解釋由各策略自己解釋

        public string? 時間 { get; set; }  // 有時候是計劃下單時間，有時候是實際下單時間
        public string? OrderId { get; set; }    // 在幣安的 trade ID
        public string? 動作 { get; set; }    // 「買進|賣出」
        public decimal 口數 { get; set; }   // 要交易的口數
        public string? 幣別 { get; set; }    // 要交易的幣別，如 ETH
        public string? 基礎貨幣 { get; set; }    // 基礎電貨，目前都是用 USDT
        public decimal 數量 { get; set; }   // 要交易的口數
        public decimal 價格 { get; set; }   // 要交易的價格，限價單才有意義
        public decimal 成交價 { get; set; }   // 實際成交的價格（「實單」才有意義）
        /// <summary>
        /// JsonIgnore keeps the partial fill amount out of the JSON output and therefore out of the
        /// dictionary built by getDbObject.
        /// </summary>
        [JsonIgnore]
        public decimal 部分成交量 { get; set; }   // 限價單可能會部分成交
        public string? 成交方式 { get; set; }   

        // 有以下狀態：
        // "新交易"   剛有交易回報，就不用送出來了
        // "成交"     該交易全部成交
        // "部分成交"  該交易有部分成交
        // "部分成交取消" 該交易有部分成交，然後修改成取消
        // "取消"       該交易尚未有成交
        // "過期"       圖（實）有些交易可能因為某些狀況而過期沒有成交
        public string? 狀態 { get; set; }  


        internal void AddInfo()
        {
            StgBase? stg = Global.workStrategy;
            // Logs a line such as ### [實單] BUY 2(0.2) ETHUSDT@ followed by the price; the mode
            // shown comes from the current strategy, not from this record.
            Global.AddInfo($"### [{stg?.模式 ?? ""}] {this.動作} {this.口數}({this.數量}) {this.幣別}{this.基礎貨幣}@{this.價格}");
        }


        internal object getDbObject()
        {
            // The JSON round trip gives Firestore plain values; Newtonsoft reads numbers back as
            // double or long, not as decimal.
            string json = JsonConvert.SerializeObject(this);
            Dictionary<string, object> map = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            return map;
        }
    }
}
