/*
 * Two table entries are equal when both their left and right values match, with left checked
 * first. The same reference or two nulls count as equal, and one null does not. Hashing returns 0
 * for null and otherwise the object's own hash code.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataTableComparer : IEqualityComparer<Table>
    {
        public bool Equals(Table x, Table y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.left != y.left)
                return false;
                
            if (x.right != y.right)
                return false;
                
            return true;
        }

        public int GetHashCode(Table obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
