/*
 * One category item together with its dish items, in the form UploadDishTree sends.
 */
namespace Resto.Front.Api.RenvoLor
{
	public class Dish
	{
        public item category { get; set; }

        public item[] items { get; set; }
	}
}
