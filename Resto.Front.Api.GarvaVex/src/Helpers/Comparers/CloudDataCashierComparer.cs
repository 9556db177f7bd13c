/*
 * Two cashiers are equal when both code and name match under their != operators. The same
 * reference or two nulls are equal, and a single null is not. GetHashCode gives 0 for null and
 * otherwise the cashier's own hash.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataCashierComparer : IEqualityComparer<Cashier>
    {
        public bool Equals(Cashier x, Cashier y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.code != y.code)
                return false;
                
            if (x.name != y.name)
                return false;
            
            return true;
        }

        public int GetHashCode(Cashier obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
