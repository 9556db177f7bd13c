/*
 * Sorts a raw card-reader string into one of three customer identifiers by its length alone and
 * returns a Customer with only that field set and the other two null.
 */
using Resto.Front.Api.LanleRa.Model;
using System;

namespace Resto.Front.Api.LanleRa.Services.NotificationsHandlers
{
    static class CardDataParser
    {
        private const int MemberIdLengthMin = 6;
        private const int MemberIdLengthMax = 8;
        private const int AppIdLength = 4;

        public static Customer  Parse(String track2)
        {
            string memberId = null;
            string appClientId = null;
            string phoneNumber = null;

            int length = track2.Length;
            // Length 6 to 8 is a member id, exactly 4 is an app client id, and anything else,
            // including an empty string, is taken as a phone number; for example, "12345" (5) ends
            // up as a phone number. A null track2 throws at .Length.
            if (length >= MemberIdLengthMin && length <= MemberIdLengthMax)
            {
                memberId = track2;
            }
            else if (track2.Length == AppIdLength)
            {
                appClientId = track2;
            }
            else // 10 digit phone number as default
            {
                phoneNumber = track2;
            }

            return new Customer()
            {
                memberId = memberId,
                appClientId = appClientId,
                phoneNumber = phoneNumber
            };
        }
    }
}
