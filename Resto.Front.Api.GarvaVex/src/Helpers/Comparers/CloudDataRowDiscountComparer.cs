/*
 * Compares two discount breakdowns on manual, rounding, offer, promocode and auto, in that order.
 * It returns false at the first value that differs. Equal references and a pair of nulls count as
 * equal, and one null side gives false. Hashing gives 0 for null and the object's own hash
 * otherwise.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataRowDiscountComparer : IEqualityComparer<CalculationResultDiscount>
    {
        public bool Equals(CalculationResultDiscount x, CalculationResultDiscount y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.manual != y.manual)
                return false;
                
            if (x.rounding != y.rounding)
                return false;
                
            if (x.offer != y.offer)
                return false;
                
            if (x.promocode != y.promocode)
                return false;
                
            if (x.auto != y.auto)
                return false;
            
            return true;
        }

        public int GetHashCode(CalculationResultDiscount obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
