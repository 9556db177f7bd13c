/*
 * Two errors are equal when their descriptions match. Identical references and a pair of nulls are
 * equal, and a single null is not. Hashing returns 0 for null and otherwise the error's own hash
 * code.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataErrorComparer : IEqualityComparer<Error>
    {
        public bool Equals(Error x, Error y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.description != y.description)
                return false;
            
            return true;
        }

        public int GetHashCode(Error obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
