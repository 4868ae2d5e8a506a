/*
 * Reads and writes the worker's Firestore data. LoadWorkerData is the startup path: it reads the
 * worker's StgPool document, loads the shared Config/Setting document into Global.setting, and
 * loads the account named in that StgPool document into Global.account. Last, it builds the
 * strategy from the same snapshot into Global.workStrategy. Quote history is stored as one
 * QuoteData document per hm key, holding an items array. That array is read into a dictionary
 * keyed by timestamp and written back trimmed to the newest entries. Initialize must run before
 * the load methods, because they all read db.
 */
using System;
using System.Threading.Tasks;
using static System.Net.WebRequestMethods;
using File = System.IO.File;
using System.Collections.Generic;
using Google.Api;
using Google.Protobuf.Collections;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Linq.Expressions;
using System.Linq;
using Google.Cloud.Firestore;

namespace calbeTia
{
    /// <summary>
    /// Google Cloud Firestore DB
    /// </summary>
    public class ClsFirestore
    {
        /// <summary>
        /// Null until Initialize runs; UpdateQuoteDatabase reaches the database through
        /// Global.firestore.db instead of this field.
        /// </summary>
        public FirestoreDb db;

        /// <summary>
        /// Maximum number of entries UpdateQuoteDatabase writes into one QuoteData document.
        /// </summary>
        const int KEEP_COUNT = 60;

        /// <summary>
        /// 初始化 FirestoreDb
        /// </summary>
        public void Initialize()
        {
            db = FirestoreDb.Create("galroza-server");
        }

        /// <summary>
        /// Converts with the invariant culture, so a string value such as "1.5" parses the same on
        /// any machine locale. Throws KeyNotFoundException when key is absent, and
        /// InvalidCastException or FormatException when the value cannot convert.
        /// </summary>
        public static T Get<T>(Dictionary<string, object> dict, string key)
        {
            return (T)Convert.ChangeType(dict[key], typeof(T), CultureInfo.InvariantCulture);
        }

        public async Task LoadWorkerData(string workerId)
        {
            DocumentReference docRef = db.Collection("StgPool").Document(workerId);
            DocumentSnapshot doc = await docRef.GetSnapshotAsync();
            if (!doc.Exists)
            {
                Global.Error("Cannot find stgid " + workerId + " in DB StgPool.");
            }

            // Falls back to an empty account name when the StgPool document has no account field.
            string name = ClsUtil.FSGetString(doc, "account", "");
            // The setting is loaded before the account, and the strategy is built last from the
            // snapshot already fetched above, without a second read.
            await LoadSettingData();
            await LoadAccountData(name);
            await LoadStrategyData(doc);
        }


        public async Task LoadSettingData()
        {
            DocumentReference docRef = db.Collection("Config").Document("Setting");
            DocumentSnapshot doc = await docRef.GetSnapshotAsync();
            if (!doc.Exists)
            {
                Global.Error("Cannot find Setting in DB Config.");
            }

            ClsSetting setting = Global.setting;
            setting.LoadDocument(doc);

            Global.AddInfo("Setting: ");
            Global.AddInfo("  unitBTC: " + setting.unitSize.BTC);
            Global.AddInfo("  unitETH: " + setting.unitSize.ETH);
            Global.AddInfo("  leverage: " + setting.leverage);
            Global.AddInfo("  keepDays: " + setting.keepDays);
        }


        public async Task LoadAccountData(string account)
        {
            DocumentReference docRef = db.Collection("Account").Document(account);
            DocumentSnapshot doc = await docRef.GetSnapshotAsync();
            if (!doc.Exists)
            {
                Global.Error("Cannot find account " + account + " in Account.");
            }

            ClsAccount acc = Global.account;
            acc.LoadDocument(doc);

            // Masks the key for the log. A key of 12 or more characters keeps its first and last
            // six characters around ten asterisks, so a 20-character key is logged as 6 + 10 + 6 =
            // 22 characters; a shorter or null key is logged as empty.
            string apikey = (acc.APIKey ?? "").Length < 12 ? "" : acc.APIKey.Substring(0, 6) + "**********" + acc.APIKey.Substring(acc.APIKey.Length - 6);
            // The secret itself is never logged; the line only shows whether it has at least 12
            // characters, as asterisks or as an empty string.
            string secret = (acc.Secret ?? "").Length < 12 ? "" : "**********";

            Global.AddInfo("Account:");
            Global.AddInfo("  Broker: " + acc.Broker);
            Global.AddInfo("  APIKey: " + apikey);
            Global.AddInfo("  Secret: " + secret);
            Global.AddInfo("  BaseCoin: " + acc.BaseCoin);
            Global.AddInfo("  email: " + acc.email);
            Global.AddInfo("  會員: " + acc.會員);
        }


        public async Task LoadStrategyData(DocumentSnapshot doc)
        {
            // Strategy parameters sit in the nested map field stg, whose 策略 entry names the
            // strategy for StgBase.CreateStrategy; the whole snapshot, not just this map, is
            // passed on to the strategy's LoadDocument.
            Dictionary<string, object> stmap = doc.GetValue<Dictionary<string, object>>("stg");
            Global.Assert(stmap != null, "Cannot find stg in DB StgPool");
            Global.Assert(stmap.ContainsKey("策略"), "Cannot find stg/策略 in DB StgPool");

            string name = stmap["策略"] as string;
            StgBase stg = StgBase.CreateStrategy(name);
            Global.Assert(stg != null, "Cannot create stg '" + name + "'");

            stg.LoadDocument(doc);
            Global.workStrategy = stg;
            // Limit orders are enabled only when the strategy allows them and its 模式 is 實單; any
            // other mode leaves them off.
            Global.limitOrderEnabled = stg.IsLimitEnabled() && stg.模式 == "實單";

            await Task.Delay(0);
        }


        /// <summary>
        /// 從 DB 讀取報價行情，
        /// key 是 yyyy-MM-dd HH:mm:ss
        /// </summary>
        /// <param name="hm"></param>
        public async Task<Dictionary<string, QuoteEntry>> LoadQuoteDataFromDb(int hm)
        {
            Dictionary<string, QuoteEntry> dict = new Dictionary<string, QuoteEntry>();

            DocumentReference docRef = db.Collection("QuoteData").Document(hm.ToString());
            DocumentSnapshot doc = await docRef.GetSnapshotAsync();
            // A missing document, or one without an items field, yields an empty dictionary.
            if (!doc.Exists || !doc.ContainsField("items")) return dict;

            if (doc.Exists)
            {
                Dictionary<string, object> wmap = doc.ToDictionary();
                if (wmap.ContainsKey("items"))
                {
                    List<object> items = wmap["items"] as List<object>;
                    // Each array element must be a map, or the foreach cast throws
                    // InvalidCastException. Because the dictionary key is the raw timestamp
                    // string, a later item with the same string replaces an earlier one.
                    foreach (Dictionary<string, object> qitem in items)
                    {
                        ClsQuoteData qx = new ClsQuoteData();
                        QuoteEntry qe = new QuoteEntry();

                        ClsUtil.ParseData(qx, qitem);
                        // price takes the eth value and price2 the btc value; UpdateQuoteDatabase
                        // maps them back the same way.
                        qe.timestamp = qx.TimeStamp();
                        qe.price = qx.eth;
                        qe.price2 = qx.btc;
                        dict[qx.timestamp] = qe;
                    }
                }
            }

            await Task.Delay(0);
            return dict;
        }

        internal async Task UpdateQuoteDatabase(int hm, Dictionary<string, QuoteEntry> dict)
        {
            List<string> keys = new List<string>(dict.Keys);
            // When the keys use the yyyy-MM-dd HH:mm:ss format, sorting the strings puts them in
            // time order, so the trim below keeps the newest entries.
            keys.Sort();

            // 只需要保留最後 60 筆
            keys = keys.Skip(Math.Max(0, keys.Count - KEEP_COUNT)).ToList();

            // Worked example of the trim above: 75 keys skip the first 15 and keep the newest 60,
            // while 40 keys skip none. Each kept entry's DateTime is formatted back into the
            // yyyy-MM-dd HH:mm:ss text form.
            List<object> items = new List<object>();
            foreach (var key in keys)
            {
                QuoteEntry qe = dict[key];
                ClsQuoteData qx = new ClsQuoteData();
                qx.timestamp = qe.timestamp.ToString("yyyy-MM-dd HH:mm:ss");
                qx.eth = qe.price;
                qx.btc = qe.price2;
                items.Add(qx.getDbObject());
            }

            // 將行情放到 DB 中
            Dictionary<string, object> data = new Dictionary<string, object>() { { "items", items } };
            // SetOptions.Overwrite replaces the whole document, so entries dropped by the trim are
            // removed from the database as well.
            await Global.firestore.db.Collection("QuoteData").Document(hm.ToString()).SetAsync(data, SetOptions.Overwrite);

            {
                // After sorting, the last key is the newest entry kept, so the log reports the
                // latest time now stored.
                QuoteEntry qe = dict[keys.Last()];
                string msg = $"History data {hm} has been updated to {qe.timestamp:yyyy-MM-dd HH:mm:ss}.";
                Global.AddInfo(msg);
            }
        }


        internal async Task StoreToDb(DocumentReference doc, Dictionary<string, object> data, int maxRetry)
        {
            // Writes with MergeAll, so fields absent from data are kept. Each failure decrements
            // maxRetry and waits one second. After maxRetry failures the method returns without
            // throwing, and a maxRetry of zero or less makes no attempt at all.
            while (maxRetry > 0)
            {
                try
                {
                    await doc.SetAsync(data, SetOptions.MergeAll);
                    break;
                }
                catch (Exception ex)
                {
                    maxRetry--;
                    Global.AddInfo($"StoreDb failed (retry={maxRetry}). Exception: {ex.Message}.");
                    await Task.Delay(1000);
                }
            }
        }
    }
}
