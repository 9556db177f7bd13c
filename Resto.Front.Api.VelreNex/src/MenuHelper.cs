/*
 * Handles two plugin menu actions on an order: checking a guest in or out, and adding or removing
 * a voucher. Both work as toggles over plugin storage keyed by order ID. If the guest or voucher
 * is already stored for the order, the cashier is asked to remove it. Otherwise the input is
 * looked up in the service and the result is saved. Voucher changes end by recalculating the
 * voucher sum of the order. The points-reservation helpers read and clear the reservation code
 * held on the stored client record, and only when its customer ID matches.
 */
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Resto.Front.Api.VelreNex.Sql;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    ///     Действия меню плагина: гость и ваучеры заказа.
    /// </summary>
    static class MenuHelper
    {
        /// <summary>
        ///     Отмечает гостя в заказе по номеру телефона или убирает уже отмеченного.
        /// </summary>
        public static void AddOrDeleteUserInOrder(TallavanUploader uploader, IOrder order, IOperationService os, IViewManager vm, bool fromPayment = false)
        {
            // Storage holds at most one client per order ID, so an existing guest means this call
            // offers removal and never adds a second guest.
            var client = GetClientFromOrder(order);
            if (client != null)
            {
                if (vm.ShowYesNoPopup(PluginHelpers.FrontName, $"Remove guest {client.Name} from the order?"))
                {
                    // Removal happens only after the cashier answers Yes; answering No still
                    // returns without changing anything.
                    PluginHelpers.TallavanStorage.DeleteClient(order.Id);
                    PluginContext.Log.Info($"MenuHelper.AddOrDeleteUserInOrder :: Guest {client.CustomerId} removed from order #{order.Number}.");
                }
                return;
            }

            var phone = vm.ShowKeyboard("Guest mobile phone", "");
            // An empty or cancelled keyboard entry ends the action with no popup.
            if (string.IsNullOrWhiteSpace(phone)) return;

            // A customer ID of 0 counts as not found and skips the details request, so both cases
            // end in the same Guest not found popup.
            var customerId = uploader.GetContactBy(EnumTallavanCommands.ApiContactGetContactIDsByMobile, "Mobile", phone.Trim());
            var details = customerId == 0 ? null : uploader.GetCustomerDetail(new ApiLoyaltyGetCustomerDetailsRequest(customerId));
            if (details == null)
            {
                vm.ShowOkPopup(PluginHelpers.FrontName, "Guest not found.");
                return;
            }

            // The name is trimmed, so a guest with only a first name shows no trailing space.
            client = new Clients
            {
                OrderId = order.Id,
                CustomerId = customerId,
                Name = $"{details.FirstName} {details.LastName}".Trim(),
                Points = uploader.GetBalance(customerId, true)
            };
            PluginHelpers.TallavanStorage.SaveClient(client);
            PluginContext.Log.Info($"MenuHelper.AddOrDeleteUserInOrder :: Guest {customerId} added to order #{order.Number}.");
            // The format 0.## shows at most two decimals and drops trailing zeros, for example
            // 12.50 shows as 12.5 and 40 shows as 40.
            vm.ShowOkPopup(PluginHelpers.FrontName, $"Guest: {client.Name}\nPoints: {client.Points:0.##}");
        }

        /// <summary>
        ///     Добавляет ваучер в заказ или убирает уже добавленный. На экране оплаты ваучер гасится
        ///     сразу, так как переход к оплате уже пройден.
        /// </summary>
        public static void AddOrDeleteVoucherInOrder(TallavanUploader uploader, IOrder order, IOperationService os, IViewManager vm, bool fromPayment = false)
        {
            var code = vm.ShowKeyboard("Voucher code", "");
            if (string.IsNullOrWhiteSpace(code)) return;
            code = code.Trim();

            // Matches on the exact trimmed code, so the match is case-sensitive and a code
            // differing only in case is treated as new.
            var stored = PluginHelpers.TallavanStorage.GetAllVouchersInOrder(order.Id).FirstOrDefault(v => v.Voucher == code);
            if (stored != null)
            {
                if (!vm.ShowYesNoPopup(PluginHelpers.FrontName, $"Remove voucher {code} from the order?")) return;
                // Only vouchers redeemed on the payment screen have a RedemptionID; the others
                // exist only in local storage and need no service call before deletion.
                if (!string.IsNullOrEmpty(stored.RedemptionID))
                    uploader.RevertBasketBenefitRedemption(stored.RedemptionID);
                PluginHelpers.TallavanStorage.DeleteVoucher(order.Id, code);
            }
            else
            {
                // Both a missing reply and a reply with Response false end here, with the reply's
                // error text, if any, appended.
                var voucher = uploader.VoucherGet(code);
                if (voucher == null || !voucher.Response)
                {
                    vm.ShowOkPopup(PluginHelpers.FrontName, $"Voucher {code} not found. {voucher?.Error}");
                    return;
                }

                if (!string.IsNullOrEmpty(voucher.ImageUrl))
                    uploader.DownloadImage(voucher.ImageUrl, code);

                // The voucher is stored before the redeem call, and if redemption is rejected it
                // is deleted again, so storage never keeps a rejected voucher.
                PluginHelpers.TallavanStorage.AddVoucher(new Vouchers { OrderId = order.Id, Voucher = code });

                // Outside the payment screen the voucher is only stored and is not redeemed here.
                if (fromPayment)
                {
                    // The basket is built from the order ID, the voucher code, the checked-in
                    // guest's customer ID (null if no guest) and the uploader's location.
                    var response = uploader.PostBasketRedeemBenefit(PluginHelpers.PrepareBasket(order.Id, code, GetClientFromOrder(order)?.CustomerId, uploader.LocationID));
                    if (response == null || !response.Response)
                    {
                        PluginHelpers.TallavanStorage.DeleteVoucher(order.Id, code);
                        vm.ShowOkPopup(PluginHelpers.FrontName, $"Voucher {code} not accepted. {response?.Error?.FirstOrDefault()}");
                        return;
                    }
                    // The redeem reply is saved against the voucher; later payment steps act only
                    // on stored vouchers whose RedemptionID is set.
                    PluginHelpers.TallavanStorage.UpdateVoucher(response);
                }

                vm.ShowOkPopup(PluginHelpers.FrontName, $"Voucher {code} added. {voucher.Description}");
            }

            // Runs after both a removal and an addition, but not after any early return (empty
            // code, No answer, unknown or rejected voucher).
            PluginHelpers.RecalculateVoucherSum(order.Id, os);
        }

        public static Clients GetClientFromOrder(IOrder order)
        {
            return PluginHelpers.TallavanStorage.GetClient(order.Id);
        }

        /// <summary>
        ///     Код резервирования баллов гостя в заказе, 0 если резерва нет.
        /// </summary>
        public static long GetPointsReservationCodeFromOrder(IOrder order, long customerId)
        {
            var client = GetClientFromOrder(order);
            // Returns 0 when no guest is stored, when the stored guest is another customer, or
            // when no reservation code is held.
            return client != null && client.CustomerId == customerId ? client.PointsReservationCode ?? 0 : 0;
        }

        public static void DeletePointsReservationCodeFromOrder(IOrder order, long customerId)
        {
            var client = GetClientFromOrder(order);
            // Does nothing unless the stored guest is the given customer, so a call with a stale
            // customer ID cannot clear another guest's code.
            if (client == null || client.CustomerId != customerId) return;
            client.PointsReservationCode = null;
            PluginHelpers.TallavanStorage.SaveClient(client);
        }
    }
}
