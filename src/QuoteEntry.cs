/*
 * Holds one price update for 執行報價; price2 is set only in premium-index entries, where it holds the
 * Coinbase price.
 */
using OKX.Api.Public;

using Binance.Net.Objects;
using Binance.Net.Objects.Models.Spot.Socket;
using System.Net.WebSockets;
using WebSocket4Net;

namespace calbeTia
{
    public class QuoteEntry
    {
        /// <summary>
        /// Shallow memberwise copy; every field is a value type or a string.
        /// </summary>
        internal QuoteEntry Clone()
        {
            return this.MemberwiseClone() as QuoteEntry;
        }
        public DateTime timestamp;
        public string symbol;
        public decimal price;
        public decimal price2; 
    }
}
