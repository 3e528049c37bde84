/*
 * One rule from a reply: a discount amount, cash and points flags, and its category.
 */
namespace Resto.Front.Api.RenvoLor
{
	public class Rule
	{
		public decimal discount { get; set; }

		public bool cash { get; set; }

		public bool points { get; set; }

		public RuleCategory category { get; set; }

	}
}
