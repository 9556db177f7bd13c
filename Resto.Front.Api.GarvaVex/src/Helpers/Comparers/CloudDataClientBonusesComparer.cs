/*
 * Compares two client bonus balances field by field: available, pending, reserved, then total. It
 * returns false at the first field that differs. The same reference or two nulls are equal, and
 * exactly one null is unequal. Hashing gives 0 for null and otherwise the object's own hash code.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    public class CloudDataClientBonusesComparer : IEqualityComparer<ClientBonuses>
    {
        public bool Equals(ClientBonuses x, ClientBonuses y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            if (x.available != y.available)
                return false;

            if (x.pending != y.pending)
                return false;

            if (x.reserved != y.reserved)
                return false;

            if (x.total != y.total)
                return false;

            return true;
        }

        public int GetHashCode(ClientBonuses obj)
        {
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
