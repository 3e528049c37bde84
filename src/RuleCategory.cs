/*
 * The category name and guid that a Rule in a reply applies to.
 */
using System;

namespace Resto.Front.Api.RenvoLor
{
	public class RuleCategory
	{
		public String category { get; set; }
		public String guid { get; set; }
	}
}
