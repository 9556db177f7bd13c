/*
 * Two bonus summaries are equal when they are the same object, or both non-null with equal
 * applied, collected and maxToApply amounts; a single null is unequal.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers {
	class CloudDataBonusesComparer : IEqualityComparer<Bonuses> {
		public bool Equals(Bonuses x, Bonuses y) {
			if (System.Object.ReferenceEquals(x, y))
				return true;

			if (x == null || y == null)
				return false;

			return
				x.applied == y.applied
				&& x.collected == y.collected
				&& x.maxToApply == y.maxToApply;
		}

		public int GetHashCode(Bonuses obj) {
			if (obj == null)
				return 0;

			return obj.GetHashCode();
		}
	}
}
