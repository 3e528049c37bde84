/*
 * A name and guid pair, used for both categories and dishes in Dish.
 */
using System;

namespace Resto.Front.Api.RenvoLor
{
	public class item
	{
        public String name { get; set; }

        public String guid { get; set; }
	}
}
