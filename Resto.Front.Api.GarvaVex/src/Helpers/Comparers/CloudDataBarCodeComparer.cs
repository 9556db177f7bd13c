/*
 * Two barcodes are equal when they are the same object, or both non-null with equal data; a single
 * null is unequal.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers {
	class CloudDataBarCodeComparer : IEqualityComparer<BarCode> {
		public bool Equals(BarCode x, BarCode y) {
			if(System.Object.ReferenceEquals(x, y))
				return true;

			if(x == null || y == null)
				return false;

			return x.data == y.data;
		}

		public int GetHashCode(BarCode obj) {
			if(obj == null)
				return 0;

			return obj.GetHashCode();
		}
	}
}
