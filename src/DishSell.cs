/*
 * One sold dish line, with its price and quantity, as listed under items in a SellSimply request.
 */
using System;

namespace Resto.Front.Api.RenvoLor
{
    public class DishSell
    {
        public decimal price { get; set; }

        public String category { get; set; }

        public String name { get; set; }

        public decimal quantity { get; set; }
        public String guid { get; set; }
    }
}
