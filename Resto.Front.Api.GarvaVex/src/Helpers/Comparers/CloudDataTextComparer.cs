/*
 * Two text entries are equal when align and value both match, with align checked first. A shared
 * reference or two nulls are equal, and a lone null is not. GetHashCode returns 0 for null and the
 * text's own hash otherwise.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataTextComparer : IEqualityComparer<Text>
    {
        public bool Equals(Text x, Text y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.align != y.align)
                return false;
                
            if (x.value != y.value)
                return false;

            return true;
        }

        public int GetHashCode(Text obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
