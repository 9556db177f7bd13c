/*
 * Looks up a loyalty member from a swiped card's Track2 text. Its length chooses which identifier
 * is sent. On an "ok" response, the membership becomes the order's main client and check-in runs.
 * Otherwise a not-found popup is shown. The bool result reports whether a member was found.
 */
using System.Collections.Generic;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Resto.Front.Api.LanleRa.Exceptions;
using Resto.Front.Api.LanleRa.Resources;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.LanleRa.Service
{
    internal static class OrderEditCardSided
    {
        const int MEMBER_ID_COUNT_START = 6;
        const int MEMBER_ID_COUNT_END = 8;
        const int APPID_COUNT = 4;

        public static bool Invoke((CardInputDialogResult, IOrder, IOperationService, IViewManager) ctx)
        {
            var track = ctx.Item1.Track2;
            string appClientId = null;
            string phoneNumber = null;
            string memberId = null;

            // Lengths 6 to 8 are read as a member id, exactly 4 as an app client id, and anything
            // else as a phone number. So "1234567" is a member id, "1234" is an app client id, and
            // a 10-digit number is a phone number.
            switch (track.Length)
            {
                case >= MEMBER_ID_COUNT_START and <= MEMBER_ID_COUNT_END:
                    memberId = ctx.Item1.Track2;
                    break;
                case APPID_COUNT: 
                    appClientId = ctx.Item1.Track2;
                    break;
                default: phoneNumber = ctx.Item1.Track2;
                    break;
            }

            var customer = new Customer()
            {
                phoneNumber = phoneNumber,
                appClientId = appClientId,
                memberId = memberId,
            };


            // Only one of the three customer fields is set, and the other two stay null.
            var response = Garvolia.GetMemberDetails(new MemberDetailesRequest()
            {
                customer = customer,
                purchase = GarvoliaOperations.GetPurchase(ctx.Item2)
            });

            // Any status other than "ok" is treated as not found.
            if (response.status == "ok")
            {
                response.membership.main = true;
                response.membership.customer = customer;
                // Replaces the order's record with one that holds only this membership, with codes
                // and giftCodes not set.
                Storage.AddOrUpdateData(new GarvoliaData()
                {
                    orderId = ctx.Item2.Id,
                    clients = new List<Membership>() { response.membership }
                });

                // Runs after the record is saved, so check-in sees the new membership.
                CheckIn.Invoke((ctx.Item2, ctx.Item3, ctx.Item4));

                return true;
            }
            ctx.Item4.ShowOkPopup("Lanlera", strings.Customer_not_found);

            return false;
        }
    }
}
