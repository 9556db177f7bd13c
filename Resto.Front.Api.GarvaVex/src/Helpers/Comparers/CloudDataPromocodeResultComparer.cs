/*
 * Compares promocode results by their applied flag first, then by their error through the shared
 * error comparer. Because of that comparer, two missing errors count as a match, while one missing
 * error does not.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataPromocodeResultComparer : IEqualityComparer<PromocodeResult>
    {
        /// <summary>
        /// Created once and reused by every Equals call. It keeps no fields of its own.
        /// </summary>
        private static readonly CloudDataErrorComparer errorComparer = new CloudDataErrorComparer();

        public bool Equals(PromocodeResult x, PromocodeResult y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.applied != y.applied)
                return false;
            
            if (!errorComparer.Equals(x.error, y.error))
                return false;

            return true;
        }

        public int GetHashCode(PromocodeResult obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
