/*
 * Decides whether two calculation results hold the same bonuses and the same rows. The bonuses go
 * to a shared bonus comparer. The rows go to a per-row comparer after both lists are sorted by Id.
 * No other member of the result is read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataCalculationResultComparer : IEqualityComparer<CalculationResult>
    {
        private static readonly CloudDataSummaryComparer summaryComparer = new CloudDataSummaryComparer();
        private static readonly CloudDataBonusesComparer bonusesComparer = new CloudDataBonusesComparer();
        private static readonly CloudDataRowComparer rowComparer = new CloudDataRowComparer();
        private static readonly CloudDataPromocodeResultComparer promocodeResultComparer = new CloudDataPromocodeResultComparer();

        public bool Equals(CalculationResult x, CalculationResult y)
        {
            // The same reference, including two nulls, is equal. After that, a single null is
            // unequal, so the member reads below never see null.
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (!bonusesComparer.Equals(x.bonuses, y.bonuses))
                return false;

            if (!CompareRowLists(x.rows, y.rows))
                return false;

            return true;
        }

        public int GetHashCode(CalculationResult obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }

        /// <summary>
        /// Row order does not matter here. For example, rows with Ids 2,1 and rows with Ids 1,2 are
        /// both sorted to 1,2 and then matched pair by pair. OrderBy keeps rows with equal Ids in
        /// their list order.
        /// </summary>
        private bool CompareRowLists(List<Row> x, List<Row> y)
        {
            if (x == null && y != null)
                return false;

            if (x != null && y == null)
                return false;

            // Two null lists reach this point as the same reference, so they skip the block and
            // return true.
            if (!ReferenceEquals(x, y))
            {
                // Lists of different lengths fail here, before any sorting is done.
                if (x.Count != y.Count)
                    return false;

                if (!x.OrderBy(r => r.Id).SequenceEqual(y.OrderBy(r => r.Id), rowComparer))
                    return false;
            }

            return true;
        }
    }
}
