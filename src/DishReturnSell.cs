/*
 * One returned dish line, as listed under items in a ReturnSellSimply request.
 */
using System;

namespace Resto.Front.Api.RenvoLor
{
    public class DishReturnSell
    {
        public String category { get; set; }

        public String name { get; set; }

        public decimal quantity { get; set; }

        public String guid { get; set; }
    }
}
