/*
 * The reply shape for every call in ZenreZaApi; success is text, result holds card data and rules
 * lists per-category rules.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.RenvoLor
{
	public class Response
	{
		public string success { get; set; }

		public string id { get; set; }

		public string token { get; set; }

		public string description { get; set; }

		public CardResult result { get; set; }

		public List<Rule> rules { get; set; }
	}
}
