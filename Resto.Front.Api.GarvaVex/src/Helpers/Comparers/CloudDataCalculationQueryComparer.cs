/*
 * Compares calculation queries: bonus flags, promocode and rounding step directly, shop, client
 * and cashier through their comparers, and rows matched by Id regardless of order. The subclass
 * adds the executedAt timestamp on top of the same checks.
 */
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers {
	internal class CloudDataCalculationQueryComparer : IEqualityComparer<CalculationQuery> {
		private static CloudDataShopComparer shopComparer = new CloudDataShopComparer();
		private static CloudDataClientComparer clientComparer = new CloudDataClientComparer();
		private static CloudDataCashierComparer cashierComparer = new CloudDataCashierComparer();
		private static CloudDataRowComparer rowComparer = new CloudDataRowComparer();

		public bool Equals(CalculationQuery x, CalculationQuery y) {
			// Optimization for a common success case.
			if(ReferenceEquals(x, y))
				return true;

			if(x == null || y == null
				|| x.collectBonuses != y.collectBonuses
				|| x.applyBonuses != y.applyBonuses
				|| x.promocode != y.promocode
				|| x.discountRoundStep != y.discountRoundStep)
				return false;

			if(!shopComparer.Equals(x.shop, y.shop))
				return false;

			if(!clientComparer.Equals(x.client, y.client))
				return false;

			if(!cashierComparer.Equals(x.cashier, y.cashier))
				return false;

			// Permit a null check.
			if(x.rows == null && y.rows != null)
				return false;

			if(x.rows != null && y.rows == null)
				return false;

			// Unless both rows collections are the same reference, counts must match and rows are
			// compared after sorting by Id, so [B, A] equals [A, B]; rows with null Ids keep their
			// order, since OrderBy is stable.
			if (x.rows != y.rows) {

				if(x.rows.Count != y.rows.Count)
					return false;

				if(!x.rows.OrderBy(r => r.Id).SequenceEqual(y.rows.OrderBy(r => r.Id), rowComparer))
					return false;
			}

			return true;
		}

		public int GetHashCode(CalculationQuery obj) {
			if(obj == null)
				return 0;

			return obj.GetHashCode();
		}
	}

	internal class CloudDataCalculationWithTimeQueryComparer : CloudDataCalculationQueryComparer {
		/// <summary>
		/// Declared with new, so the executedAt check runs only when called through this class's
		/// type; calls through IEqualityComparer&lt;CalculationQuery&gt; reach the base Equals.
		/// </summary>
		public new bool Equals(CalculationQuery x, CalculationQuery y) {
			if(!base.Equals(x, y))
				return false;

			if(x?.executedAt != y?.executedAt)
				return false;

			return true;
		}
	}
}
