/*
 * Compares order rows for equality field by field: the same object counts as equal and a single
 * null as unequal, then Id, quantity, manual discount, product and discounts must all match, the
 * last two through nested comparers held in static fields.
 */
namespace Resto.Front.Api.GarvaVex.Helpers {
	using System.Collections.Generic;
	using Resto.Front.Api.GarvaVex.Helpers.Comparers;

	class CloudDataRowComparer : IEqualityComparer<Row> {
		private static CloudDataRowProductComparer productComparer = new CloudDataRowProductComparer();
		private static CloudDataRowDiscountComparer discountComparer = new CloudDataRowDiscountComparer();

		public bool Equals(Row x, Row y) {
			if(System.Object.ReferenceEquals(x, y))
				return true;

			if(x == null || y == null)
				return false;

			if(x.Id != y.Id)
				return false;

			if(x.qty != y.qty)
				return false;

			if(x.manualDiscount != y.manualDiscount)
				return false;

			if(!productComparer.Equals(x.product, y.product))
				return false;

			if(!discountComparer.Equals(x.discounts, y.discounts))
				return false;

			return true;
		}

		public int GetHashCode(Row obj) {
			if(obj == null)
				return 0;

			return obj.GetHashCode();
		}
	}

}
