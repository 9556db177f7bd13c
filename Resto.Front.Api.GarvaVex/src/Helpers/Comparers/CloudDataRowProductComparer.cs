/*
 * Two products are equal when sku, categoryExternalId, externalId, blackPrice, category and title
 * all match. The fields are checked in that order, and the first difference returns early. The
 * same reference or two nulls are equal, and exactly one null is unequal. GetHashCode returns 0
 * for null and otherwise the product's own hash.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataRowProductComparer : IEqualityComparer<CloudDataRowProduct>
    {
        public bool Equals(CloudDataRowProduct x, CloudDataRowProduct y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.sku != y.sku)
                return false;
                
            if (x.categoryExternalId != y.categoryExternalId)
                return false;
                
            if (x.externalId != y.externalId)
                return false;
                
            if (x.blackPrice != y.blackPrice)
                return false;
                
            if (x.category != y.category)
                return false;
                
            if (x.title != y.title)
                return false;
            
            return true;
        }

        public int GetHashCode(CloudDataRowProduct obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
