/*
 * Carries one order request: coin, base coin, a signed quantity whose sign picks buy or sell, a
 * limit price, and an order id.
 */
using static calbeTia.Global;

namespace calbeTia
{
    public class ClsOrder
    {
        public string coin;
        public string basecoin;
        public decimal qty;
        public decimal price;
        public string orderId;
    }
}
