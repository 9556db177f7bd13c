/*
 * Builds loyalty-service requests from point-of-sale orders and keeps the member data for each
 * order. FindClient runs the card lookup dialog on the UI dispatcher and can register a new member
 * through Garvolia. It then merges the membership into the Storage entry for the order.
 * GetPurchase turns an order into a Purchase with amounts multiplied by 100, per-line net amounts
 * reduced by discounts read from a benefits response, and payment means that include stored
 * payments. The GetMemberDetails requests in FindClient and UpdateData carry that Purchase.
 * GetAssets and GetDeals flatten a benefits response into RedeemA entries, and UpdateData
 * re-queries every stored membership of an order.
 */
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.Properties;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using Resto.Front.Api.V7;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;

namespace Resto.Front.Api.LanleRa
{
    /// <summary>
    /// The class holds no fields, so all state shared between calls lives in Storage and
    /// Settings.Default.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Looks up or registers a loyalty member for the order and records them in Storage. It
        /// returns the new member's data, or null on close, cancel, a repeated phone number or a
        /// failed lookup.
        /// </summary>
        public static GarvoliaData FindClient(IOrder Order)
        {
            GarvoliaData result = null;
            // The dialogs are WPF windows and must run on the UI thread. Dispatcher.Invoke blocks
            // until the delegate ends, so result is final before the Storage merge below reads it.
            Application.Current.Dispatcher.Invoke(delegate
            {
                try
                {
                    bool exit = false;
                    // Here exit being true means "show the search dialog again", not "leave".
                    // Every path that should end the search either returns from the delegate or
                    // leaves exit false.
                    do
                    {
                        exit = false;
                        var findCard = new FindCard();
                        findCard.Order = Order;
                        findCard.ShowDialog();
                        switch (findCard.State)
                        {
                            // Returning from the delegate leaves result null, so the Storage merge
                            // below is skipped.
                            case StateType.Close:
                                result = null;
                                return;
                            case StateType.Error:
                                // The three buttons map to the tuple as Try again giving Item1,
                                // Register giving Item2, and Cancel giving both false. If the
                                // failed lookup carries no error message, the fixed fallback text
                                // is shown.
                                var result_register = ShowMessage(strings.Customer_is_not_a_member, findCard.Result?.errors?.FirstOrDefault()?.message ?? "Something wrong", strings.Try_again, strings.Cancel, strings.Register);
                                bool result_show = result_register.Item1;
                                if (result_register.Item2)
                                {
                                    MemberDetailsResponse registered;
                                    // When language_select is off, registration always uses the
                                    // first organization value without asking.
                                    if (Settings.Default.language_select)
                                    {
                                        List<string> text = new List<string>();
                                        text.Add("Eng");
                                        text.Add("Du");
                                        text.Add("French");
                                        List<string> organizations = new List<string>();
                                        organizations.Add("12346");
                                        organizations.Add("12347");
                                        organizations.Add("12348");
                                        var l = ShowMessage(strings.Choose_language, strings.Please_choose_language, strings.English, strings.Dutch, strings.French);
                                        // The answer picks the organization by index: Register
                                        // (French) gives index 2, Yes (English) gives 0, and
                                        // anything else (Dutch) gives 1. For example, pressing the
                                        // Dutch button returns (false, false), which selects
                                        // organizations[1].
                                        Garvolia.Register(findCard.Customer, organizations[l.Item2 ? 2 : l.Item1 ? 0 : 1]);
                                    }
                                    else
                                    {
                                        Garvolia.Register(findCard.Customer, "12346");

                                    }
                                    // Without an order the request carries no purchase, so the
                                    // details are fetched for the customer alone.
                                    registered = Garvolia.GetMemberDetails(new MemberDetailesRequest
                                    {
                                        customer = findCard.Customer,
                                        purchase = Order == null ? null : GetPurchase(Order)
                                    });
                                    // On "ok", exit stays false and the loop ends with result set.
                                    // Any other status, or a null response, sets exit and reopens
                                    // the search dialog.
                                    if (registered?.status == "ok")
                                    {

                                        // The customer entered in the dialog is copied onto the
                                        // membership because UpdateData later re-queries each
                                        // stored member by this customer field.
                                        registered.membership.customer = findCard.Customer;
                                        result = new GarvoliaData()
                                        {
                                            orderId = Order.Id,
                                            clients = new List<Membership>() { registered.membership }
                                        };
                                    }
                                    else
                                        exit = true;
                                }
                                else if (result_show)
                                    exit = true;
                                else
                                    return;
                                // This break only leaves the switch; the while (exit) test then
                                // decides whether the dialog reopens.
                                break;
                            case StateType.ClientFound:
                                // A found card is used as is. Unlike the registration path, its
                                // membership's customer field is not filled in here.
                                result = new GarvoliaData()
                                {
                                    orderId = Order.Id,
                                    clients = new List<Membership>() { findCard.Result.membership }
                                };
                                return;
                        }
                    } while (exit);
                }
                catch (Exception ex)
                {
                    // An exception ends the dialog loop. result keeps whatever was assigned before
                    // the throw, and the merge below still runs on it.
                    PluginContext.Log.Error(ex.ToString());
                }
            });

            // Merges the new membership into the data already stored for this order, or creates
            // the entry if none exists.
            if (result != null)
            {

                // Only the first membership of result is merged. FindClient always builds result
                // with exactly one.
                var client = result.clients?.FirstOrDefault();
                // Storage is keyed by order id, so every client found for the same order collects
                // in one GarvoliaData.
                var old = Storage.GetData(Order.Id);
                if (old != null)
                {
                    PluginContext.Log.Info("Old is not null, adding " + client.phoneNumber);
                    if (old.clients != null)
                        foreach (var a in old.clients)
                        {
                            // Duplicates are detected only by phone number. When a duplicate is
                            // found, a warning is shown and null is returned before any member
                            // is demoted.
                            if (a.phoneNumber == client.phoneNumber)
                            {
                                PluginContext.Operations.AddWarningMessage("Dupplicate client", "Garvolia");
                                return null;
                            }
                        }
                    // The client list may be null, as the check above allows.
                    old.clients ??= new List<Membership>();
                    // The newly added member becomes the only one marked main; all earlier members
                    // of the order are demoted first.
                    old.clients.ForEach(a => a.main = false);
                    client.main = true;
                    old.clients.Add(client);
                    Storage.Save();
                }
                else
                {
                    PluginContext.Log.Info("Old is null, adding " + client.phoneNumber + " data: " + JsonConvert.SerializeObject(result));
                    // For the first client of an order, result itself is stored. Its membership
                    // keeps whatever main value the service returned.
                    Storage.AddData(result);
                }
                Storage.Save();
            }
            // The return value holds only the newly found membership, not the merged list now held
            // in Storage.
            return result;
        }
        /// <summary>
        /// Shows a modal YesNoWindow on the UI dispatcher and blocks the caller until it closes.
        /// Item1 is the window's Result and Item2 its Register flag; both are false if the window
        /// sets neither.
        /// </summary>
        public static (bool, bool) ShowMessage(string caption, string text, string yes_text, string no_text, string register_text = null)
        {
            bool result = false;
            bool register = false;
            Application.Current.Dispatcher.Invoke(delegate
            {
                YesNoWindow yesNoWindow = new YesNoWindow(caption, text, yes_text, no_text, register_text);
                yesNoWindow.ShowDialog();
                result = yesNoWindow.Result;
                register = yesNoWindow.Register;
            });
            return (result, register);
        }

        /// <summary>
        /// Flattens the redeemable assets of a benefits response into one RedeemA per benefit. An
        /// asset with two benefits yields two entries with the same key.
        /// </summary>
        internal static List<RedeemA> GetAssets(GetBenefitsResponse benefits)
        {
            PluginContext.Log.Info("GetAssets");
            var result = new List<RedeemA>();
            // Missing asset or benefit lists produce no entries, so the result is an empty list
            // rather than null.
            if (benefits.redeemAssets != null)
                foreach (var redeemAsset in benefits.redeemAssets.Where(a => a.redeemable))
                {
                    if (redeemAsset.benefits != null)
                        foreach (var item in redeemAsset.benefits)
                            result.Add(new RedeemA { key = redeemAsset.key, appliedAmount = item.sum });
                }
            return result;
        }
        /// <summary>
        /// Same flattening as GetAssets, but for deals. A deal counts as usable when it has no
        /// nonRedeemableCause.
        /// </summary>
        internal static List<RedeemA> GetDeals(GetBenefitsResponse benefits)
        {
            PluginContext.Log.Info("GetDeals");

            var result = new List<RedeemA>();
            if (benefits.deals != null)
                foreach (var deal in benefits.deals.Where(a => a.nonRedeemableCause == null))
                {
                    if (deal.benefits != null)
                        foreach (var item in deal.benefits)
                            result.Add(new RedeemA { key = deal.key, appliedAmount = item.sum });
                }
            return result;
        }

        /// <summary>
        /// Converts the order into the Purchase sent to the loyalty service. Money is multiplied by
        /// 100 and cast to int, which drops any remainder: 12.345 becomes 1234. When response is
        /// given, each line's net amount is reduced by the discounts that response assigns to the
        /// line's product code.
        /// </summary>
        internal static Purchase GetPurchase(IOrder order, GetBenefitsResponse response = null)
        {
            int totalAmount = 0;
            // orderType joins the order type name and the origin. For example, "Delivery" with
            // origin "Web" gives "Delivery, Web", and with no origin just "Delivery".
            var purchase = new Purchase()
            {
                transactionId = order.Id.ToString(),
                openTime = order.OpenTime,
                totalAmount = (int)(order.ResultSum * 100) - totalAmount,
                orderType = order.OrderType?.Name + (string.IsNullOrEmpty(order.OriginName) ? "" : $", {order.OriginName}"),
                employee = order.Waiter?.Name,
            };
            var items = new List<Item>();
            foreach (var x in order.Items)
            {
                // Deleted lines are left out entirely, so neither their amounts nor their
                // modifiers reach the purchase.
                if (!x.Deleted)
                {
                    if (x is IOrderProductItem)
                    {
                        var gg = ((x as IOrderProductItem).Price + 0);
                        var b = x as IOrderProductItem;
                        // Quantity is cast to a whole number, and the gross amount below is built
                        // from that truncated quantity. For example, an amount of 1.5 at a price
                        // of 4.00 gives quantity 1 and grossAmount 400.
                        var good = new Item()
                        {
                            lineId = x.Id.ToString(),
                            quantity = (int)((x as IOrderProductItem).Amount),
                            name = (x as IOrderProductItem).Product.Name,
                        };
                        // The size name is appended to the product name, for example "Coffee" with
                        // size "L" becomes "Coffee L".
                        if (b.Size != null)
                            good.name += " " + b.Size.Name;
                        good.code = (x as IOrderProductItem).Product.Number;
                        // Every line gets the same department code and name from the settings, not
                        // a value taken from the product.
                        good.departmentCode = Settings.Default.department_code;
                        good.departmentName = Settings.Default.department_name;
                        // grossAmount is the list price times quantity, and netAmount is the
                        // order's ResultSum for the line. For example, 2 items at 3.20 give 640.
                        good.grossAmount = (int)(good.quantity * gg * 100);
                        good.netAmount = (int)((x as IOrderProductItem).ResultSum * 100);
                        int thisDiscount = (purchase.totalAmount == 0 ? 0 : (good.netAmount / purchase.totalAmount * totalAmount));
                        // With a response, the first estimate is replaced by the discounts the
                        // service reports for this code. Matching is by product code only, so
                        // every line sharing a code gets the whole sum reported for that code.
                        if (response != null)
                        {
                            thisDiscount = 0;
                            // Each matching discount is negated before it is added, and a null
                            // extendedData adds 0. A reported discount of -150 gives thisDiscount
                            // 150, and the subtraction below then lowers a net of 1000 to 850.
                            if (response.deals != null)
                                foreach (var d1 in response.deals)
                                    if (d1.benefits != null)
                                        foreach (var d2 in d1.benefits)
                                            thisDiscount += -d2.extendedData?.Where(a => a.item.code == good.code).Sum(a => a.discount) ?? 0;

                            if (response.redeemAssets != null)
                                foreach (var r1 in response.redeemAssets)
                                    if (r1.benefits != null)
                                        foreach (var r2 in r1.benefits)
                                            thisDiscount += -r2.extendedData?.Where(a => a.item.code == good.code).Sum(a => a.discount) ?? 0;

                        }
                        good.netAmount -= thisDiscount;

                        items.Add(good);
                        // Each assigned modifier becomes its own Item with its own lineId, priced
                        // and discounted by the modifier's product code in the same way as the
                        // parent line.
                        foreach (var m in (x as IOrderProductItem).AssignedModifiers)
                        {
                            var gg2 = (m.Price + 0);
                            var good_mod = new Item()
                            {
                                lineId = m.Id.ToString(),
                                quantity = (int)m.Amount,
                                name = m.Product.Name,
                            };
                            good_mod.code = m.Product.Number;
                            good_mod.departmentCode = Settings.Default.department_code;
                            good_mod.departmentName = Settings.Default.department_name;
                            good_mod.grossAmount = (int)(good_mod.quantity * gg2 * 100);
                            good_mod.netAmount = (int)(m.ResultSum * 100);
                            int thisModifierDiscount = (purchase.totalAmount == 0 ? 0 : (good_mod.netAmount / purchase.totalAmount * totalAmount));
                            if (response != null)
                            {
                                thisModifierDiscount = 0;
                                if (response.deals != null)
                                    foreach (var d1 in response.deals)
                                        if (d1.benefits != null)
                                            foreach (var d2 in d1.benefits)
                                                thisModifierDiscount += -d2.extendedData?.Where(a => a.item.code == good_mod.code).Sum(a => a.discount) ?? 0;

                                if (response.redeemAssets != null)
                                    foreach (var r1 in response.redeemAssets)
                                        if (r1.benefits != null)
                                            foreach (var r2 in r1.benefits)
                                                thisModifierDiscount += -r2.extendedData?.Where(a => a.item.code == good_mod.code).Sum(a => a.discount) ?? 0;

                            }
                            good_mod.netAmount -= thisModifierDiscount;

                            items.Add(good_mod);
                        }
                    }
                    else if (x is IOrderCompoundItem)
                    {
                        // A compound item is sent as up to two component lines plus its common
                        // modifiers, each as a separate Item.
                        var y = x as IOrderCompoundItem;
                        if (y.PrimaryComponent != null)
                        {
                            var gg = (y.PrimaryComponent.Price + 0);

                            // Unlike product lines, grossAmount here uses the untruncated compound
                            // amount while quantity is truncated. For example, amount 1.5 at price
                            // 4.00 gives quantity 1 but grossAmount 600.
                            var good = new Item
                            {
                                lineId = y.PrimaryComponent.Id.ToString(),
                                quantity = (int)y.Amount,
                                name = y.PrimaryComponent.Product.Name,
                                grossAmount = (int)(y.PrimaryComponent.Price * y.Amount * 100),
                                netAmount = (int)(y.PrimaryComponent.ResultSum * 100),
                                code = y.PrimaryComponent.Product.Number,
                                departmentCode = Settings.Default.department_code,
                                departmentName = Settings.Default.department_name,
                            };
                            // The size belongs to the compound item, so the same size name is
                            // appended to both component names.
                            if (y.Size != null)
                                good.name += " " + y.Size.Name;

                            int thisDiscount = (purchase.totalAmount == 0 ? 0 : (good.netAmount / purchase.totalAmount * totalAmount));
                            if (response != null)
                            {
                                thisDiscount = 0;
                                if (response.deals != null)
                                    foreach (var d1 in response.deals)
                                        if (d1.benefits != null)
                                            foreach (var d2 in d1.benefits)
                                                thisDiscount += -d2.extendedData?.Where(a => a.item.code == good.code).Sum(a => a.discount) ?? 0;

                                if (response.redeemAssets != null)
                                    foreach (var r1 in response.redeemAssets)
                                        if (r1.benefits != null)
                                            foreach (var r2 in r1.benefits)
                                                thisDiscount += -r2.extendedData?.Where(a => a.item.code == good.code).Sum(a => a.discount) ?? 0;

                            }
                            good.netAmount -= thisDiscount;
                            items.Add(good);
                            // Modifiers attached to the primary component follow the same pricing
                            // and code-matched discount rules as product modifiers.
                            if (y.PrimaryComponent.Modifiers.Count > 0)
                            {
                                foreach (var m in y.PrimaryComponent.Modifiers)
                                {
                                    var gg2 = (m.Price + 0);
                                    var good_mod = new Item()
                                    {
                                        lineId = m.Id.ToString(),
                                        quantity = (int)m.Amount,
                                        name = m.Product.Name,
                                    };
                                    good_mod.code = m.Product.Number;
                                    good_mod.departmentCode = Settings.Default.department_code;
                                    good_mod.departmentName = Settings.Default.department_name;
                                    good_mod.grossAmount = (int)(good_mod.quantity * gg2 * 100);
                                    good_mod.netAmount = (int)(m.ResultSum * 100);
                                    int thisModifierDiscount = (purchase.totalAmount == 0 ? 0 : (good_mod.netAmount / purchase.totalAmount * totalAmount));
                                    if (response != null)
                                    {
                                        thisModifierDiscount = 0;
                                        if (response.deals != null)
                                            foreach (var d1 in response.deals)
                                                if (d1.benefits != null)
                                                    foreach (var d2 in d1.benefits)
                                                        thisModifierDiscount += -d2.extendedData?.Where(a => a.item.code == good_mod.code).Sum(a => a.discount) ?? 0;

                                        if (response.redeemAssets != null)
                                            foreach (var r1 in response.redeemAssets)
                                                if (r1.benefits != null)
                                                    foreach (var r2 in r1.benefits)
                                                        thisModifierDiscount += -r2.extendedData?.Where(a => a.item.code == good_mod.code).Sum(a => a.discount) ?? 0;

                                    }
                                    good_mod.netAmount -= thisModifierDiscount;

                                    items.Add(good_mod);
                                }
                            }

                        }
                        // The secondary component uses the compound item's amount, like the
                        // primary one, and is added right after the primary's modifiers.
                        if (y.SecondaryComponent != null)
                        {
                            var gg = (y.SecondaryComponent.Price + 0);

                            var good = new Item
                            {
                                lineId = y.SecondaryComponent.Id.ToString(),
                                quantity = (int)y.Amount,
                                name = y.SecondaryComponent.Product.Name,
                                grossAmount = (int)(y.SecondaryComponent.Price * y.Amount * 100),
                                netAmount = (int)(y.SecondaryComponent.ResultSum * 100),
                                code = y.SecondaryComponent.Product.Number,
                                departmentCode = Settings.Default.department_code,
                                departmentName = Settings.Default.department_name,
                            };
                            if (y.Size != null)
                                good.name += " " + y.Size.Name;
                            int thisDiscount = (purchase.totalAmount == 0 ? 0 : (good.netAmount / purchase.totalAmount * totalAmount));
                            if (response != null)
                            {
                                thisDiscount = 0;
                                if (response.deals != null)
                                    foreach (var d1 in response.deals)
                                        if (d1.benefits != null)
                                            foreach (var d2 in d1.benefits)
                                                thisDiscount += -d2.extendedData?.Where(a => a.item.code == good.code).Sum(a => a.discount) ?? 0;

                                if (response.redeemAssets != null)
                                    foreach (var r1 in response.redeemAssets)
                                        if (r1.benefits != null)
                                            foreach (var r2 in r1.benefits)
                                                thisDiscount += -r2.extendedData?.Where(a => a.item.code == good.code).Sum(a => a.discount) ?? 0;

                            }
                            good.netAmount -= thisDiscount;
                            items.Add(good);
                            if (y.SecondaryComponent.Modifiers.Count > 0)
                            {
                                foreach (var m in y.SecondaryComponent.Modifiers)
                                {
                                    var gg2 = (m.Price + 0);
                                    var good_mod = new Item()
                                    {
                                        lineId = m.Id.ToString(),
                                        quantity = (int)m.Amount,
                                        name = m.Product.Name,
                                    };
                                    good_mod.code = m.Product.Number;
                                    good_mod.departmentCode = Settings.Default.department_code;
                                    good_mod.departmentName = Settings.Default.department_name;
                                    good_mod.grossAmount = (int)(good_mod.quantity * gg2 * 100);
                                    good_mod.netAmount = (int)(m.ResultSum * 100);
                                    int thisModifierDiscount = (purchase.totalAmount == 0 ? 0 : (good_mod.netAmount / purchase.totalAmount * totalAmount));
                                    if (response != null)
                                    {
                                        thisModifierDiscount = 0;
                                        if (response.deals != null)
                                            foreach (var d1 in response.deals)
                                                if (d1.benefits != null)
                                                    foreach (var d2 in d1.benefits)
                                                        thisModifierDiscount += -d2.extendedData?.Where(a => a.item.code == good_mod.code).Sum(a => a.discount) ?? 0;

                                        if (response.redeemAssets != null)
                                            foreach (var r1 in response.redeemAssets)
                                                if (r1.benefits != null)
                                                    foreach (var r2 in r1.benefits)
                                                        thisModifierDiscount += -r2.extendedData?.Where(a => a.item.code == good_mod.code).Sum(a => a.discount) ?? 0;

                                    }
                                    good_mod.netAmount -= thisModifierDiscount;

                                    items.Add(good_mod);
                                }
                            }

                        }
                        // Common modifiers belong to the compound item as a whole and come after
                        // both components and their modifiers.
                        if (y.CommonModifiers.Count > 0)
                        {
                            foreach (var m in y.CommonModifiers)
                            {
                                var gg2 = (m.Price + 0);
                                var good_mod = new Item()
                                {
                                    lineId = m.Id.ToString(),
                                    quantity = (int)m.Amount,
                                    name = m.Product.Name,
                                };
                                good_mod.code = m.Product.Number;
                                good_mod.departmentCode = Settings.Default.department_code;
                                good_mod.departmentName = Settings.Default.department_name;
                                good_mod.grossAmount = (int)(good_mod.quantity * gg2 * 100);
                                good_mod.netAmount = (int)(m.ResultSum * 100);
                                int thisModifierDiscount = (purchase.totalAmount == 0 ? 0 : (good_mod.netAmount / purchase.totalAmount * totalAmount));
                                if (response != null)
                                {
                                    thisModifierDiscount = 0;
                                    if (response.deals != null)
                                        foreach (var d1 in response.deals)
                                            if (d1.benefits != null)
                                                foreach (var d2 in d1.benefits)
                                                    thisModifierDiscount += -d2.extendedData?.Where(a => a.item.code == good_mod.code).Sum(a => a.discount) ?? 0;

                                    if (response.redeemAssets != null)
                                        foreach (var r1 in response.redeemAssets)
                                            if (r1.benefits != null)
                                                foreach (var r2 in r1.benefits)
                                                    thisModifierDiscount += -r2.extendedData?.Where(a => a.item.code == good_mod.code).Sum(a => a.discount) ?? 0;

                                }
                                good_mod.netAmount -= thisModifierDiscount;

                                items.Add(good_mod);
                            }
                        }

                    }

                    else
                        PluginContext.Log.Info(x.Id + " " + x.GetType().FullName.ToString());
                }
            }
            // Items keep the order's line order: each line is followed by its modifiers.
            purchase.items = items;
            purchase.meansOfPayment = new List<PaymentMean>();
            // Cash payments become "cash". Card-kind payments become "card" unless their type id
            // equals LanleRa.Bonus; every other payment kind is left out.
            foreach (var x in order.Payments)
            {
                if (x.Type.Kind == PaymentTypeKind.Cash)
                {
                    purchase.meansOfPayment.Add(new PaymentMean
                    {
                        type = "cash",
                        amount = (int)(x.Sum * 100)
                    });
                }
                else if ((x.Type.Id != LanleRa.Bonus?.Id && x.Type.Kind == PaymentTypeKind.Card))
                {
                    purchase.meansOfPayment.Add(new PaymentMean
                    {
                        type = "card",
                        amount = (int)(x.Sum * 100)
                    });
                }
            }
            // Payments stored for this order are added per entry as a negative sum. For example,
            // stored amounts of 200 and 300 give one mean of payment with amount -500.
            var payments = Storage.GetData(order.Id)?.payments;
            if (payments != null)
            {
                foreach (var a in payments)
                    purchase.meansOfPayment.Add(new PaymentMean { type = a.type, amount = -a.payments.Sum(p => p.amount) });
            }
            return purchase;
        }

        /// <summary>
        /// Re-fetches the membership of every stored client of the order, using the current
        /// purchase. It returns the refreshed data, null when nothing is stored, or null after a
        /// logged exception.
        /// </summary>
        internal static GarvoliaData UpdateData(IOrder order)
        {
            try
            {
                var data = Storage.GetData(order.Id);
                if (data != null && data.clients != null)
                {


                    // Clients without a customer value cannot be re-queried and are dropped from
                    // the list written back below.
                    var clients_ids = data.clients.Select(a => a.customer).ToList().Where(a => a != null);

                    var clients = new List<Membership>();
                    foreach (var cl in clients_ids)
                    {
                        // A new purchase is built for each client, so the request always reflects
                        // the order as it is at call time.
                        var x = Garvolia.GetMemberDetails(new MemberDetailesRequest() { customer = cl, purchase = GetPurchase(order) });
                        // Members whose response has no membership are omitted, so the stored
                        // client list can shrink.
                        if (x != null && x.membership != null)
                        {
                            // The customer is copied back because the response membership lacks it
                            // and the next UpdateData call needs it.
                            x.membership.customer = cl;
                            clients.Add(x.membership);
                        }
                    }
                    // The main flags set by FindClient are not carried over; each refreshed
                    // membership keeps whatever the service returned.
                    data.clients = clients;
                }
                // Save runs even when no data was stored for the order.
                Storage.Save();
                return data;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }
        /// <summary>
        /// Sums, multiplied by 100, the payments whose type id equals LanleRa.Discount or
        /// LanleRa.DiscountAnonymous. An order with no such payments gives 0.
        /// </summary>
        private static int CalculateDiscount(IOrder order)
        {
            int val = 0;
            foreach (var x in order.Payments)
                if (x.Type.Id == LanleRa.Discount?.Id || x.Type.Id == LanleRa.DiscountAnonymous?.Id)
                    val += (int)(x.Sum * 100);
            return val;
        }

    }

}
