/*
 * Compares two purchase responses in three stages. It checks the fields errorCode, hint,
 * description and ticket, then the receipt info lists in order, then client bonuses and the
 * calculation result through their own comparers. Each check returns false at the first mismatch,
 * so the simple field comparisons run before the nested lists and objects. The three nested
 * comparers are static and shared by every call.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataPurchaseResponseComparer : IEqualityComparer<PurchaseResponse>
    {
        private static readonly CloudDataReceiptInfoComparer receiptInfoComparer = new CloudDataReceiptInfoComparer();
        private static readonly CloudDataClientBonusesComparer clientBonusesComparer = new CloudDataClientBonusesComparer();
        private static readonly CloudDataCalculationResultComparer calculationResultComparer = new CloudDataCalculationResultComparer();

        public bool Equals(PurchaseResponse x, PurchaseResponse y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.errorCode != y.errorCode)
                return false;

            if (x.hint != y.hint)
                return false;

            if (x.description != y.description)
                return false;

            if (x.ticket != y.ticket)
                return false;

            if (!CompareReceiptInfoLists(x.receiptInfo, y.receiptInfo))
                return false;

            if (!clientBonusesComparer.Equals(x.clientBonuses, y.clientBonuses))
                return false;

            if (!calculationResultComparer.Equals(x.calculationResult, y.calculationResult))
                return false;
            
            return true;
        }

        public int GetHashCode(PurchaseResponse obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }

        /// <summary>
        /// Receipt entries are matched by position, unlike rows in the calculation result comparer.
        /// For example, lists [A, B] and [B, A] are unequal, because element 0 is compared with
        /// element 0. Two null lists are equal through ReferenceEquals, and exactly one null list
        /// is unequal.
        /// </summary>
        private bool CompareReceiptInfoLists(List<ReceiptInfo> x, List<ReceiptInfo> y)
        {
            if (x == null && y != null)
                return false;

            if (x != null && y == null)
                return false;

            if (!ReferenceEquals(x, y))
            {
                // Equal lengths are required before the loop so that y[i] stays in range for every
                // i below x.Count.
                if (x.Count != y.Count)
                    return false;

                for (var i = 0; i < x.Count; i ++)
                {
                    if (!receiptInfoComparer.Equals(x[i], y[i]))
                        return false;
                }
            }

            return true;
        }
    }
}
