/*
 * Two purchase requests match when their txid values are equal and the shared calculation query
 * comparer accepts their calculationQuery values. The txid check runs first, so a differing txid
 * returns false without touching the queries. The same reference is equal, and a single null is
 * unequal.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataPurchaseRequestComparer : IEqualityComparer<PurchaseRequest>
    {
        /// <summary>
        /// Static, so one instance serves every comparison made through this class.
        /// </summary>
        private static readonly CloudDataCalculationQueryComparer calculationQueryComparer = new CloudDataCalculationQueryComparer();
        public bool Equals(PurchaseRequest x, PurchaseRequest y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.txid != y.txid)
                return false;
                
            if (!calculationQueryComparer.Equals(x.calculationQuery, y.calculationQuery))
                return false;
            
            return true;
        }

        public int GetHashCode(PurchaseRequest obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
