/*
 * Two summaries are equal when their totalDIscount values match, or when they are the same
 * reference or both null. One null side gives false. GetHashCode yields 0 for null and otherwise
 * the summary's own hash.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataSummaryComparer : IEqualityComparer<Summary>
    {
        public bool Equals(Summary x, Summary y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.totalDIscount != y.totalDIscount)
                return false;
            
            return true;
        }

        public int GetHashCode(Summary obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
