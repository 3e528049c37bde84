/*
 * Holds the card data that a server reply carries in Response.result, with every field kept as
 * text.
 */
namespace Resto.Front.Api.RenvoLor
{
	public class CardResult
	{
		public string cardSecret { get; set; }

		public string points { get; set; }

		public string cash { get; set; }

		public string discount { get; set; }

		public string customerName { get; set; }
	}
}
