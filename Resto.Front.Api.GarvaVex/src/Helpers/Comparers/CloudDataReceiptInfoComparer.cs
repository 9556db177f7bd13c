/*
 * Two receipt info entries are equal when their type values match; no other field is compared.
 * Same-reference or both-null pairs are equal, and a single null is unequal. Hashing gives 0 for
 * null, or else the entry's own hash code.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataReceiptInfoComparer : IEqualityComparer<ReceiptInfo>
    {
        private static readonly CloudDataTextComparer textComparer = new CloudDataTextComparer();
        private static readonly CloudDataTableComparer tableComparer = new CloudDataTableComparer();
        private static readonly CloudDataBarCodeComparer barCodeComparer = new CloudDataBarCodeComparer();

        public bool Equals(ReceiptInfo x, ReceiptInfo y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.type != y.type)
                return false;
            
            return true;
        }

        public int GetHashCode(ReceiptInfo obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
