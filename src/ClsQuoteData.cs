/*
 * Holds one quote row as stored in Firestore, a timestamp string with ETH and BTC prices, and
 * converts it to a UTC DateTime or to a plain dictionary for writing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace calbeTia
{
    public class ClsQuoteData
    {
        public string timestamp { get; set; }
        public decimal eth { get; set; }
        public decimal btc { get; set; }

        public DateTime TimeStamp()
        {
            // Appending Z makes the text parse as UTC instead of local time.
            return DateTime.Parse(timestamp + "Z").ToUniversalTime();
        }

        internal object getDbObject()
        {
            string json = JsonConvert.SerializeObject(this);
            Dictionary<string, object> map = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            return map;
        }
    }
}
