/*
 * Finds or registers a loyalty client for an order through modal dialogs and records them against
 * that order. It also turns an order into the purchase record sent with member lookups, and turns
 * a benefits response into flat redeem lists. FindClient runs the card search on the WPF
 * dispatcher, then merges the found membership into the per-order data in Storage. That merge
 * rejects a client whose phone number is already stored and marks the newest client as main.
 * UpdateData later refreshes every stored client's membership against the current order totals.
 */
using Resto.Front.Api.LanleRa.Enums;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Properties;
using Resto.Front.Api.LanleRa.Resources;
using Resto.Front.Api.LanleRa.Service.ItemFactory;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.LanleRa.Subscriptions;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static Resto.Front.Api.LanleRa.Resources.strings;

namespace Resto.Front.Api.LanleRa.Service
{

    public static class Helper
    {
        /// <summary>
        /// Returns null when the dialog is closed or cancelled, or when the merge finds a duplicate
        /// phone number. Otherwise it returns the data built for this order.
        /// </summary>
        public static GarvoliaData FindClient(IOrder order)
        {
            PluginContext.Log.StartMethod();
            GarvoliaData result = null;
            // Dispatcher.Invoke is synchronous, so result is set before the null check below runs.
            Application.Current.Dispatcher.Invoke(() =>
            {
                result = ProcessFindCard(order);
            });

            if (result != null)
            {
                result = ProcessStorage(result, order);
            }

            PluginContext.Log.FinishMethod();
            return result;
        }

        /// <summary>
        /// Reopens a fresh FindCard dialog for as long as HandleErrorState asks for a retry. A
        /// found client is wrapped in new order data holding one membership. A state with no case
        /// leaves retry false, so the loop ends and returns null.
        /// </summary>
        static GarvoliaData ProcessFindCard(IOrder order)
        {
            PluginContext.Log.StartMethod();
            GarvoliaData result = null;

            bool retry;
            do
            {
                retry = false;

                var findCard = new FindCard { Order = order };
                findCard.ShowDialog();

                PluginContext.Log.DebugInfo("findCard.State is", findCard.State);
                switch (findCard.State)
                {
                    case StateType.Close:
                        PluginContext.Log.FinishMethod("return null");
                        return null;
                    case StateType.Error:
                        if (HandleErrorState(findCard, order, out result))
                        {
                            retry = true;
                            PluginContext.Log.DebugWarn("retry = true");
                        }
                        else
                        {
                            // After a successful registration HandleErrorState returns false but
                            // fills result. So a non-null result here means a registered member,
                            // and null means the user cancelled.
                            if (result != null)
                            {
                                PluginContext.Log.FinishMethod("result != null");
                                return result;
                            }
                            else
                            {
                                PluginContext.Log.FinishMethod("return null");
                                return null;
                            }
                        }
                        break;
                    case StateType.ClientFound:
                        PluginContext.Log.FinishMethod();
                        return new GarvoliaData
                        {
                            orderId = order.Id,
                            clients = new List<Membership>(1) { findCard.Result.membership }
                        };
                }

            } while (retry);
            
            PluginContext.Log.FinishMethod();
            return result;
        }

        /// <summary>
        /// Returns true when the search should be shown again: the user chose to retry, or
        /// registration ran but the member lookup did not report "ok". It returns false with result
        /// set after a successful registration, and false with result null on cancel.
        /// </summary>
        static bool HandleErrorState(FindCard findCard, IOrder order, out GarvoliaData result)
        {
            PluginContext.Log.StartMethod();
            result = null;

            var defaultMsg = strings.Customer_is_not_a_member;
            // Shows the first error message from the search response, with a fixed fallback when
            // the response, its error list or that list's first entry is missing.
            var error = findCard.Result?.errors?.FirstOrDefault()?.message 
                ?? "Something wrong";
            var (retry, register) = ShowMessage(
                defaultMsg, error,
                Try_again, Cancel, Register);

            if (register)
            {
                // The language is asked for only when the language_select setting is on. Otherwise
                // the English enum value is used.
                var language = Resto.Front.Api.LanleRa.Properties.Settings.Default.language_select ?
                    ChooseLanguage() :
                    Language.English.GetEnumValue();

                Garvolia.Register(findCard.Customer, language);

                // The purchase is attached only when there is an order, so the lookup can work
                // without one.
                var member = Garvolia.GetMemberDetails(new MemberDetailesRequest
                {
                    customer = findCard.Customer,
                    purchase = order != null ? GetPurchase(order) : null
                });

                if (member?.status == "ok")
                {
                    member.membership.customer = findCard.Customer;
                    result = new GarvoliaData
                    {
                        orderId = order.Id,
                        clients = new List<Membership>(1) { member.membership }
                    };
                    PluginContext.Log.FinishMethod("Registration was successful - do not try again");
                    return false;
                }

                PluginContext.Log.FinishMethod("Need to try again");
                return true;
            }
            else if (retry)
            {
                PluginContext.Log.FinishMethod("User wants to try again");
                return true;
            }
            else
            {
                PluginContext.Log.FinishMethod("The user cancels the operation");
                return false;
            }
        }

        /// <summary>
        /// Maps the two flags of ShowMessage to a language. The second flag gives French, the first
        /// gives English, and neither gives German. The chosen enum is returned as its value
        /// string.
        /// </summary>
        static string ChooseLanguage()
        {
            var (en, nl) = ShowMessage(
                strings.Choose_language, strings.Please_choose_language,
                strings.English, strings.Dutch, strings.French);

            Language language;
            if (nl)
                language = Language.French;
            else
            if (en)
                language = Language.English;
            else
                language = Language.German;

            return language.GetEnumValue();
        }

        /// <summary>
        /// Merges the first returned membership into data already stored for the order. The new
        /// client becomes main and all earlier clients are demoted. When a stored client has the
        /// same phone number, a warning is shown and null is returned instead. On a merge the
        /// return value is still the incoming result, not the stored object.
        /// </summary>
        static GarvoliaData ProcessStorage(GarvoliaData result, IOrder order)
        {
            PluginContext.Log.StartMethod();
            var client = result.clients?.FirstOrDefault();
            if (client == null)
                return result;

            var old = Storage.GetData(order.Id);
            if (old != null)
            {
                PluginContext.Log.DebugInfo("Old is not null, adding " + client.phoneNumber);
                if (old.clients != null)
                {
                    foreach (var item in old.clients)
                    {
                        if (item.phoneNumber == client.phoneNumber)
                        {
                            PluginContext.Operations.AddWarningMessage("Duplicate client", "Garvolia");
                            return null;
                        }
                        // Demotion happens while scanning. Clients scanned before a duplicate is
                        // found have already been set to main = false when null is returned.
                        item.main = false;
                    }
                }
                else
                {
                    old.clients = new List<Membership>();
                }
                client.main = true;
                old.clients.Add(client);
                Storage.AddOrUpdateData(old);
            }
            else
            {
                PluginContext.Log.DebugInfo("Old is null, adding " + client.phoneNumber + $" orderId {result.orderId} ");
                // First member for this order: stored as returned, flagged main.
                client.main = true;
                Storage.AddOrUpdateData(result);
            }
            PluginContext.Log.FinishMethod();
            return result;
        }

        /// <summary>
        /// Opens a modal YesNoWindow on the dispatcher and returns its two flags. The register
        /// button text is optional and defaults to null.
        /// </summary>
        public static (bool Result, bool Register) ShowMessage(string caption, string text, string yes_text, string no_text, string register_text=null)
        {
            PluginContext.Log.StartMethod();
            bool result = false;
            bool register = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new YesNoWindow(caption, text, yes_text, no_text, register_text);
                window.ShowDialog();
                result = window.Result;
                register = window.Register;
            });

            PluginContext.Log.FinishMethod($"result is: {result}, register is {register}");
            return (result: result, register: register);
        }

        /// <summary>
        /// Builds one RedeemA for each benefit of each redeemable asset, carrying the asset key and
        /// that benefit's sum. A null asset list or benefit list gives no entries, so the result is
        /// never null.
        /// </summary>
        internal static List<RedeemA> GetAssets(GetBenefitsResponse benefits)
        {
            PluginContext.Log.Info("GetAssets");
            List<RedeemA> assets = new List<RedeemA>();
            if(benefits.redeemAssets!=null)
            {
                var rdms = benefits.redeemAssets.Where(a => a.redeemable);
                foreach (var rdm in rdms)
                {
                    if (rdm.benefits != null)
                    {
                        foreach (var ben in rdm.benefits)
                        {
                            assets.Add(new RedeemA() { key = rdm.key, appliedAmount = ben.sum });
                        }
                    }
                }
            }
            return assets;
        }

        /// <summary>
        /// Same flattening as GetAssets, but it keeps the deals that have no nonRedeemableCause.
        /// </summary>
        internal static List<RedeemA> GetDeals(GetBenefitsResponse benefits)
        {
            PluginContext.Log.Info("GetDeals");
            List<RedeemA> deals = new List<RedeemA>();
            if (benefits.deals != null)
            {
                var rdms = benefits.deals.Where(a => a.nonRedeemableCause == null);
                foreach (var rdm in rdms)
                {
                    if (rdm.benefits != null)
                    {
                        foreach (var ben in rdm.benefits)
                        {
                            deals.Add(new RedeemA() { key = rdm.key, appliedAmount = ben.sum });
                        }
                    }
                }
            }
            return deals;
        }

        /// <summary>
        /// Amounts are in cents, cast to int with truncation. With UseOfficeDiscount, for example,
        /// FullSum 12.50 and applied discounts of 2.00 give (12.50 − 2.00) × 100 = 1050.
        /// </summary>
        internal static Purchase GetPurchase(IOrder order, GetBenefitsResponse response = null)
        {
            PluginContext.Log.StartMethod();
            int discount = 0;
            var purchase = new Purchase();
            purchase.transactionId = order.Id.ToString();
            purchase.openTime = order.OpenTime;
            if(Settings.Default.UseOfficeDiscount)
            {
                var totaldiscounts = order.AppliedDiscounts.Sum(x => x.DiscountSum);
                purchase.totalAmount = (int)((order.FullSum - totaldiscounts) * 100);
            }
            else
            purchase.totalAmount = ((int)(order.ResultSum * 100)) - discount;
            // A null type name concatenates as empty. For example, type "Delivery" with origin
            // "Web" gives "Delivery, Web", and without an origin it gives "Delivery".
            purchase.orderType = order.OrderType?.Name 
                + (string.IsNullOrEmpty(order.OriginName) ? "" : ", " + order.OriginName);
            purchase.employee = order.Waiter?.Name;
            purchase.items = new List<Item>();
            purchase.items.AddRange(OrderItems.GetOrderItems(order, response));
            // Tax is totalled only when VAT is not included in prices, and an item with no tax
            // counts as 0. Otherwise the total is null.
            purchase.totalTaxAmount = !Settings.Default.VatIncluded ? 
                purchase.items?.Sum(i => i.TotalTaxAmount.GetValueOrDefault()) : null;
            purchase.meansOfPayment = new List<PaymentMean>();
            foreach (var payment in order.Payments)
            {
                // Only cash and card payments are reported. Payments of any other kind are left
                // out.
                if (payment.Type.Kind == Resto.Front.Api.Data.Payments.PaymentTypeKind.Cash)
                {
                    purchase.meansOfPayment.Add(new PaymentMean()
                    {
                        type = "cash",
                        amount = (int)(payment.Sum * 100)
                    });
                }
                else if (payment.Type.Id == Subscription.Bonus?.Id == false
                    && payment.Type.Kind == Resto.Front.Api.Data.Payments.PaymentTypeKind.Card)
                {
                    purchase.meansOfPayment.Add(new PaymentMean()
                    {
                        type = "card",
                        amount = (int)(payment.Sum * 100)
                    });
                }
            }

            // Payments stored for the order are added as negative amounts, one entry per stored
            // payment group, using the sum of that group's amounts.
            var payments = Storage.GetData(order.Id)?.payments;
            if (payments != null)
            {
                foreach (var pay in payments)
                {
                    purchase.meansOfPayment.Add(new PaymentMean()
                    {
                        type = pay.type,
                        amount = -pay.payments.Sum(a => a.amount)
                    });
                }
            }

            if(response!=null)
            {
                PluginContext.Log.FinishMethod("purchase", purchase);
            }
            else
            {
                PluginContext.Log.FinishMethod();
            }
            return purchase;
        }

        /// <summary>
        /// Rebuilds the stored client list with fresh memberships for the current order. Clients
        /// with no customer, and customers whose lookup returns no membership, are dropped from the
        /// list. Any exception is logged and turned into a null return.
        /// </summary>
        internal static GarvoliaData UpdateData(IOrder order)
        {
            PluginContext.Log.StartMethod();
            try
            {
                var old = Storage.GetData(order.Id);
                if (old != null && old.clients != null)
                {
                    var customers = old.clients.Select(a => a.customer).Where(a => a != null).ToList();
                    List<Membership> clients = new List<Membership>();
                    foreach (var customer in customers)
                    {
                        // The purchase is rebuilt for each customer, so every lookup sees the
                        // order as it stands at that moment.
                        var purchase = GetPurchase(order);
                        var member = Garvolia.GetMemberDetails(new MemberDetailesRequest
                        {
                            customer = customer,
                            purchase = purchase
                        });
                        if (member != null && member.membership != null)
                        {
                            member.membership.customer = customer;
                            clients.Add(member.membership);
                        }
                    }
                    old.clients = clients;
                }
                Storage.AddOrUpdateData(old);

                PluginContext.Log.FinishMethod();
                return old;
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError(ex);
                PluginContext.Log.FinishMethod("return null");
                return null;
            }
        }

        /// <summary>
        /// Totals in cents the payments whose type matches the Discount or DiscountAnonymous
        /// subscription type. With a null subscription the comparison is false, so that payment is
        /// skipped unless it matches the other type.
        /// </summary>
        static int CalculateDiscount(IOrder order)
        {
            int discount = 0;
            foreach (var payment in order.Payments)
            {
                if (payment.Type.Id == Subscription.Discount?.Id == false
                    && payment.Type.Id == Subscription.DiscountAnonymous?.Id == false)
                    continue;

                discount += (int)(payment.Sum * 100);
            }
            return discount;
        }
    }
}
