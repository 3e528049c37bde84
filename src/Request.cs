/*
 * The JSON envelope for every call; the @params property is serialized under the plain key params.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.RenvoLor
{
	public class Request
	{
		public string module { get; set; }

		public string method { get; set; }

		public string id { get; set; }

		public string token { get; set; }

		public Dictionary<string, object> @params { get; set; }
	}
}
