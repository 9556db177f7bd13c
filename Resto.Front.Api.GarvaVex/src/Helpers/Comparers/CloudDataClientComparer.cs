/*
 * Two clients are equal only when card, cardString, bonuses, pendingBonuses, fullName, email and
 * birthdate all match under their != operators. The fields are checked in that order, and the
 * first difference returns false. A pair that is the same reference, or both null, is equal before
 * any field is read.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.GarvaVex.Helpers.Comparers
{
    internal class CloudDataClientComparer : IEqualityComparer<Client>
    {
        public bool Equals(Client x, Client y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            
            if (x.card != y.card)
                return false;
                
            if (x.cardString != y.cardString)
                return false;
                
            if (x.bonuses != y.bonuses)
                return false;
                
            if (x.pendingBonuses != y.pendingBonuses)
                return false;
                
            if (x.fullName != y.fullName)
                return false;
                
            if (x.email != y.email)
                return false;
                
            if (x.birthdate != y.birthdate)
                return false;
            
            return true;
        }

        public int GetHashCode(Client obj)
        {
            // Null hashes to 0, and any other client falls back to its own GetHashCode.
            if (ReferenceEquals(obj, null)) return 0;
            return obj.GetHashCode();
        }
    }
}
