/*
 * Account settings read from a Firestore document; the broker and base coin default to binance and
 * USDT until the document supplies values.
 */
using Newtonsoft.Json;

namespace calbeTia
{
    public class ClsAccount
    {
        public string 會員 { get; set; }
        public string email { get;set; }
        public string APIKey { get;set; }
        public string Secret { get;set; }

        public string Broker { get; set; }
        public string BaseCoin { get; set; }

        public ClsAccount()
        {
            Broker = "binance"; // default to binance
            BaseCoin = "USDT";  // deault to USDT
        }

        /// <summary>
        /// Converts the snapshot to a dictionary and copies its values onto this object through
        /// ClsUtil.LoadDocumentObject.
        /// </summary>
        public void LoadDocument(Google.Cloud.Firestore.DocumentSnapshot doc)
        {
            var item = doc.ToDictionary();
            ClsUtil.LoadDocumentObject(this, item);
        }
    }
}
