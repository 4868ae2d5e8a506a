/*
 * Shared helpers used across the worker. They read Firestore fields with defaults, copy map
 * entries onto public writable properties by exact name through reflection, and convert to and
 * from Unix milliseconds. They also snap prices to a step, parse percent-or-points text and send a
 * text notification over HTTP GET. LoadDocumentObject and ParseData both go through
 * SetPropertyValue. Only LoadDocumentObject catches and logs a failed conversion; ParseData lets
 * it reach the caller.
 */
using Google.Cloud.Firestore;
using Google.Protobuf.Collections;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace calbeTia
{
    internal class ClsUtil
    {
        internal static string FSGetString(DocumentSnapshot doc, string field, string defval = "")
        {
            // Returns defval only when the field is absent, not when it is present but empty.
            return doc.ContainsField(field) ? doc.GetValue<string>(field) : defval;
        }

        internal static bool FSGetBoolean(DocumentSnapshot doc, string field, bool defval=false)
        {
            return doc.ContainsField(field) ? doc.GetValue<bool>(field) : defval;
        }

        internal static void FSSetStringValue(Dictionary<string, object> obj, string field, string value, bool incEmpty)
        {
            // A null or empty value is skipped unless incEmpty is set, so in that case an existing
            // key keeps its old value.
            if (String.IsNullOrEmpty(value) && !incEmpty) return;
            obj[field] = value;
        }

        /// <summary>
        /// 從 firestore 取得的 dictionary 中讀出各欄填入物件的 Properties 中
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="umap"></param>
        public static void LoadDocumentObject(object obj, Dictionary<string, object> umap)
        {
            // Now, you can use 'properties' to get the properties of the class
            PropertyInfo[] properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // You can iterate through the properties array to access information about each property
            foreach (PropertyInfo property in properties)
            {
                // Names must match exactly, including case; map keys with no matching property are
                // ignored, and so are read-only properties. A failed conversion is logged and the
                // loop moves on to the next property.
                if (umap.ContainsKey(property.Name) && property.CanWrite)
                {
                    try
                    {
                        SetPropertyValue(obj, property, umap[property.Name]);
                    }
                    catch (Exception ex)
                    {
                        Global.AddInfo($"Failed set property {umap[property.Name]} to {property.Name}. Exception: {ex.Message}");
                    }
                }
            }
        }

        public static void SetPropertyValue(object obj, PropertyInfo pi, object value)
        {
            Type type = pi.PropertyType;

            if (type.IsEnum)
            {
                try
                {
                    // Enum values arrive as names. A non-string value becomes null and throws, so
                    // both it and an unknown name fall back to the enum's zero value.
                    value = Enum.Parse(type, value as string);
                }
                catch
                {
                    value = Enum.ToObject(type, 0);
                }
            }
            else
            {
                // Firestore numbers arrive as double or long and are converted here, so a double
                // 0.1 becomes decimal 0.1 for ClsUnitSize.ETH. A null value converts only for
                // reference types and throws for value types.
                value = Convert.ChangeType(value, type);
            }

            pi.SetValue(obj, value);
        }

        /// <summary>
        /// trade_time 在送進 Json 和從 Json 回來之後，型態改變了。
        /// 所以要小心，每次都應該用 DateTime 型態來比較才比較安全。
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        internal static DateTime TimestampToDateTime(long timestamp)
        {
            // 轉換時間戳
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;
        }

        internal static long DateTimeToTimestamp(DateTime dt)
        {
            // 轉換成時間戳
            return new DateTimeOffset(dt).ToUnixTimeMilliseconds();
        }

        public static decimal PctOrPt(decimal price, string ratio_or_point)
        {
            // A trailing % means a percentage of price, so 2000 with 1.5% gives 30. Any other text
            // is an absolute point value and price is ignored, so 25 gives 25. Empty text makes
            // Last() throw.
            char last = ratio_or_point.Last();
            if (last=='%')
            {
                decimal r = decimal.Parse(ratio_or_point.Substring(0, ratio_or_point.Length - 1));
                return price * r / 100.0M;
            }
            else
            {
                return decimal.Parse(ratio_or_point);
            }
        }

        public static decimal PctOrPtR(decimal price, string ratio_or_point)
        {
            // Rounds to whole points with Math.Round's default round-half-to-even, so 2000 with
            // 0.125% gives 2.5, which rounds to 2.
            decimal minPoint = 1.0M;
            decimal value = PctOrPt(price, ratio_or_point);
            return (Math.Round(value / minPoint)) * minPoint;
        }

        public static decimal Round(decimal d, decimal minPoint)
        {
            // These three helpers snap d to a multiple of minPoint. With a step of 0.5, 1234.56
            // rounds to 1234.5, ceils to 1235.0 and floors to 1234.5. A minPoint of 0 throws
            // DivideByZeroException.
            return (Math.Round(d / minPoint)) * minPoint;
        }

        public static decimal Ceiling(decimal d, decimal minPoint)
        {
            return (Math.Ceiling(d / minPoint)) * minPoint;
        }

        public static decimal Floor(decimal d, decimal minPoint)
        {
            return (Math.Floor(d / minPoint)) * minPoint;
        }

        internal static void ParseData(object obj, Dictionary<string, object> stmap)
        {
            PropertyInfo[] properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo property in properties)
            {
                // Same name matching as LoadDocumentObject, but a failed conversion is thrown to
                // the caller instead of being logged.
                if (stmap.ContainsKey(property.Name) && property.CanWrite)
                {
                    SetPropertyValue(obj, property, stmap[property.Name]);
                }
            }
        }

        public static async Task TeleString(string info)
        {
            try
            {
                string url = "https://script.google.com/macros/s/";
                url += "YOUR_SCRIPT_ID/exec?say=";
                // The text is prefixed with the worker id and server id, and escaped so that
                // spaces and symbols survive in the query string. Any exception is logged and
                // swallowed, and a non-success status is only logged.
                url += Uri.EscapeDataString($"[worker-{Global.auth.workerId}] {Global.auth.serverId} {info}");

                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage result = await client.GetAsync(url);
                    Global.AddInfo($"Send CyperBot: {result.StatusCode}");
                }
            }
            catch(Exception ex)
            {
                Global.AddInfo("TeleString failed. Exception: "+ex.Message);
            }
        }
    }
}
