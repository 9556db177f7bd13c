/*
 * Compares two benefits responses field by field: the total discount sum, the deals and the redeem
 * assets, going down into their benefits and per-line extended data. Reference-equal inputs are
 * equal at once, and a null on only one side is unequal. Deals, assets and extended data are
 * matched as unordered sets by a string key, while the benefit lists inside a deal or asset must
 * match position by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.LanleRa.Model;

namespace Resto.Front.Api.LanleRa.Services
{
    /// <summary>
    /// Decides whether two loyalty answers describe the same applied offers. Two answers with the same content
    /// are equal even when they are different objects and the collections are in a different order.
    /// </summary>
    internal static class BenefitsComparer
    {
        public static bool AreEqual(GetBenefitsResponse left, GetBenefitsResponse right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null) return false;

            // Assets are keyed by key, or by code when key is null, and extended data is keyed by
            // its item's LineId, which may itself be null.
            return left.totalDiscountsSum == right.totalDiscountsSum &&
                   SameSet(left.deals, right.deals, d => d.key, DealsEqual) &&
                   SameSet(left.redeemAssets, right.redeemAssets, a => a.key ?? a.code, AssetsEqual);
        }

        private static bool DealsEqual(Deal left, Deal right)
        {
            // Causes are compared only by message, so a missing cause and a cause with a null
            // message count as the same.
            return left.nonRedeemableCause?.message == right.nonRedeemableCause?.message &&
                   SameList(left.benefits, right.benefits, BenefitsEqual);
        }

        private static bool AssetsEqual(RedeemAsset left, RedeemAsset right)
        {
            return left.redeemable == right.redeemable &&
                   left.nonRedeemableCause?.message == right.nonRedeemableCause?.message &&
                   SameList(left.benefits, right.benefits, BenefitsEqual);
        }

        private static bool BenefitsEqual(Benefit left, Benefit right)
        {
            return left.type == right.type &&
                   left.sum == right.sum &&
                   SameSet(left.extendedData, right.extendedData, e => e.item?.LineId, ExtendedDataEqual);
        }

        private static bool ExtendedDataEqual(ExtendedData left, ExtendedData right)
        {
            return left.discount == right.discount &&
                   left.discountedQuantity == right.discountedQuantity;
        }

        /// <summary>
        /// Equal in the same order.
        /// </summary>
        private static bool SameList<T>(List<T> left, List<T> right, Func<T, T, bool> equals)
        {
            // Two null lists are equal, but one null list and one empty list are not.
            if (left == null || right == null) return left == null && right == null;
            if (left.Count != right.Count) return false;

            for (var i = 0; i < left.Count; i++)
            {
                if (!equals(left[i], right[i])) return false;
            }

            return true;
        }

        /// <summary>
        /// Equal regardless of order, for collections that describe the same set of things.
        /// </summary>
        private static bool SameSet<T>(List<T> left, List<T> right, Func<T, string> key, Func<T, T, bool> equals)
        {
            if (left == null || right == null) return left == null && right == null;
            if (left.Count != right.Count) return false;

            // Both sides are sorted by key with ordinal comparison, so deals keyed B, A and A, B
            // both line up as A, B. OrderBy is stable, so items that share a key keep their
            // original relative order.
            var orderedLeft = left.OrderBy(key, StringComparer.Ordinal).ToList();
            var orderedRight = right.OrderBy(key, StringComparer.Ordinal).ToList();

            for (var i = 0; i < orderedLeft.Count; i++)
            {
                // Keys are checked before contents, so equal contents under different keys still
                // count as unequal.
                if (!string.Equals(key(orderedLeft[i]), key(orderedRight[i]), StringComparison.Ordinal)) return false;
                if (!equals(orderedLeft[i], orderedRight[i])) return false;
            }

            return true;
        }
    }
}
