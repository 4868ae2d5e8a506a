/*
 * Base record for one strategy item, holding its state, size, entry price, timing and order
 * details, plus a back-reference to the owning strategy.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.ComponentModel;
using WebSocket4Net;

namespace calbeTia {
    public class StgItemBase {
        [JsonIgnore]
        [ReadOnly(true)]
        public StgBase xStg { get; set; }

        public bool 啟動 { get; set; }
        public int 編號 { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public enum貨幣2 幣別 { get; set; }
        public int 部位 { get; set; }
        public decimal 下單數 { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public enum狀態 狀態 { get; set; }
        public string 出場 { get; set; }
        public decimal 進場價 { get; set; }
        public string 啟動時間 { get; set; }
        public string 停止時間 { get; set; }
        public long orderId { get; set; }
        public decimal filled { get; set; }

        #region private
        public StgItemBase() {
            啟動 = true;
            編號 = 0;
            部位 = 0;
            // New items default to enabled, flat status, USDT and an order size of one.
            下單數 = 1;
            狀態 = enum狀態.空手;
            出場 = "";
            幣別 = enum貨幣2.USDT;
        }

        /// <summary>
        /// Round-trips through JSON to get a string-keyed dictionary. JsonIgnore leaves xStg out,
        /// and enum fields appear as their names rather than numbers.
        /// </summary>
        internal object getDbObject() {
            string json = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
        }
        #endregion
    }
}
