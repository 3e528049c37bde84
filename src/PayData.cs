/*
 * One static list of order info strings, shared across the whole process.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.RenvoLor
{
	public static class PayData
	{
		public static List<string> OrderInfo = new List<string>();
	}
}
