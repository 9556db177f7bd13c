/*
 * Two shops are equal when both code and name match. The same reference or two nulls compare
 * equal, and a single null does not. Hashing returns 0 for null and the shop's own hash code
 * otherwise.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataShopComparer : IEqualityComparer<Shop>
    {
        public bool Equals(Shop x, Shop y)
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

        public int GetHashCode(Shop obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
