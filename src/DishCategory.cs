/*
 * Pairs a category name with a guid. The comparer treats two entries as equal only when both
 * strings are equal and both objects have the same runtime type.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.RenvoLor
{
	public class DishCategory
	{
		private sealed class CategoryGuidEqualityComparer : IEqualityComparer<DishCategory>
		{
			public bool Equals(DishCategory x, DishCategory y)
			{
				if (object.ReferenceEquals(x, y))
				{
					return true;
				}
				if (x == null)
				{
					return false;
				}
				if (y == null)
				{
					return false;
				}
				if (x.GetType() != y.GetType())
				{
					return false;
				}
				return string.Equals(x.category, y.category) && string.Equals(x.guid, y.guid);
			}

			public int GetHashCode(DishCategory obj)
			{
				// A null field hashes as 0, so an entry with both fields null hashes to 0. The
				// multiply by 397 keeps swapped category and guid values from giving the same hash
				// they would get under a plain XOR.
				return ((obj.category != null) ? obj.category.GetHashCode() : 0) * 397 ^ ((obj.guid != null) ? obj.guid.GetHashCode() : 0);
			}
		}

		private static readonly IEqualityComparer<DishCategory> CategoryGuidComparerInstance = new DishCategory.CategoryGuidEqualityComparer();

		public static IEqualityComparer<DishCategory> CategoryGuidComparer
		{
			get
			{
				return DishCategory.CategoryGuidComparerInstance;
			}
		}

		public string category { get; set; }

		public string guid { get; set; }
	}
}
