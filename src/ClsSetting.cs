/*
 * Holds the global trading settings loaded from Firestore: unit sizes per coin, leverage and
 * keepDays. LoadDocument fills the top-level properties by name, then fills the unit sizes from
 * the nested okxSize map when that map is present. GetUnit returns the unit for a coin.
 */
using Google.Cloud.Firestore;
using Google.Type;
using System.Collections.Generic;
using System.Linq;

namespace calbeTia
{
    public class ClsUnitSize
    {
        public decimal BTC { get; set; }
        public decimal ETH { get; set; }
        public decimal BNB { get; set; }
    }

    public class ClsSetting
    {
        /// <summary>
        /// A public field, not a property, so LoadDocumentObject skips it and only the okxSize map
        /// fills it.
        /// </summary>
        public ClsUnitSize unitSize = new ClsUnitSize();
        public int leverage { get; set; }
        public int keepDays { get; set; }

        public void LoadDocument(DocumentSnapshot doc)
        {
            Dictionary<string, object> dict = doc.ToDictionary();

            ClsUtil.LoadDocumentObject(this, dict);

            // "okxSize": { "BTC": 0.01, "ETH": 0.1 }
            Dictionary<string, object> smap =  dict.GetValueOrDefault("okxSize") as Dictionary<string, object>;
            if (smap != null) ClsUtil.LoadDocumentObject(unitSize, smap);
        }

        public decimal GetUnit(string coin)
        {
            switch (coin)
            {
                case "BTC": return unitSize.BTC;
                case "ETH": return unitSize.ETH;
                case "BNB": return unitSize.BNB;
                // An unsupported coin is reported through Global.Error and, if that call returns,
                // gets a unit of 1.
                default: Global.Error("Unsupported token " + coin + " in GetUnit.");
                    return 1.0M;
            }
        }

    }
}
