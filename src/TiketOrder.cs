/*
 * Carries string fields for a card operation on an order, alongside the parsed CardData. It has no
 * logic, and every value except CardData is kept as text.
 */
namespace Resto.Front.Api.RenvoLor
{
    public class TiketOrder
    {
        public string points { get; set; }
        public string bonus { get; set; }
        public string card { get; set; }
        public string token { get; set; }
        public string disc { get; set; }
        public string cash { get; set; }
        public string OrderNum { get; set; }
        public string Deposit { get; set; }
        public string Discount { get; set; }

        public CardData CardData { get; set; }
    }
}
