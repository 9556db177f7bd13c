/*
 * Finds a loyalty member for an order through a search dialog, offers retry or registration when
 * the search fails, and keeps the order's members in Storage keyed by order id. FindClient runs
 * the dialog loop on the UI dispatcher, then ProcessStorage merges the found member into the
 * order's stored list, where exactly one entry is flagged main. DeleteGuest removes the main
 * member and promotes another, or clears the order's data and office discount when none remain.
 * GetPurchase builds the purchase sent with member-detail requests, and UpdateData uses it to
 * refresh every stored member that has a customer.
 */
using Resto.Front.Api.LanleRa.Enums;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Properties;
using Resto.Front.Api.LanleRa.Resources;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.LanleRa.Subscriptions;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Resto.Front.Api.LanleRa.Service
{
    public static class GarvoliaOperations
    {
        /// <summary>
        /// Returns null when the dialog is closed, the user cancels, or the member is already
        /// stored for this order; otherwise returns the found data after it has been merged into
        /// storage.
        /// </summary>
        public static GarvoliaData FindClient(IOrder order)
        {
            PluginLog.StartMethod(PluginContext.Log);

            GarvoliaData result = null;

            // The dialogs are WPF windows, so the search loop runs through the application
            // dispatcher; the storage merge afterwards runs on the calling thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                result = ProcessFindCard(order);
            });

            if (result != null)
            {
                result = ProcessStorage(result, order);
            }

            PluginLog.FinishMethod(PluginContext.Log);
            return result;
        }

        /// <summary>
        /// Removes every member flagged main and promotes the last remaining one; for example
        /// clients [A main, B, C] become [B, C main]. Expects stored data for the order to exist.
        /// </summary>
        public static Membership DeleteGuest(IOrder order)
        {
            GarvoliaData data = Storage.GetData(order.Id);
            List<Membership> members = data.clients;

            members.RemoveAll(a => a.main);

            Membership member = members.LastOrDefault();

            // With no members left, the order's stored data is dropped, and the discount whose
            // type name matches the NameOfficeDiscount setting is deleted along with its payment
            // bonuses.
            if (member is null)
            {
                Storage.RemoveData(order.Id);

                IDiscountItem discount = order.Discounts.FirstOrDefault(d => d.DiscountType.Name == Resto.Front.Api.LanleRa.Properties.Settings.Default.NameOfficeDiscount);

                if (discount != null)
                {
                    LoyaltyButton.OperationService.DeleteDiscount(discount, order, LoyaltyButton.OperationService.GetDefaultCredentials());
                    OrderEntityChangedEventArgs.CancelPaymentBonuses(order);
                }
            }
            else
            {
                member.main = true;
                // The list was changed on a copy read from storage, so it is written back whole.
                Storage.AddOrUpdateData(data);
            }

            return member;
        }

        /// <summary>
        /// Shows the search dialog repeatedly until it closes, finds a client, or the error
        /// handling says not to retry.
        /// </summary>
        private static GarvoliaData ProcessFindCard(IOrder order)
        {
            PluginLog.StartMethod(PluginContext.Log);

            GarvoliaData result = null;
            bool repeat;

            do
            {
                repeat = false;

                FindCard findCard = new FindCard { Order = order };

                findCard.ShowDialog();

                PluginLog.DebugInfo(PluginContext.Log, "findCard.State is", findCard.State);

                // Any other dialog state leaves repeat false, so the loop ends and result, still
                // null, is returned.
                switch (findCard.State)
                {
                    case StateType.Close:
                        PluginLog.FinishMethod(PluginContext.Log, "return null");
                        return null;
                    case StateType.Error:

                        // A true return means the dialog is shown again; a false return with a
                        // non-null result means registration produced the member.
                        if (HandleErrorState(findCard, order, out result))
                        {
                            repeat = true;
                            PluginLog.DebugWarn(PluginContext.Log, "retry = true");
                        }
                        else
                        {
                            if (result != null)
                            {
                                PluginLog.FinishMethod(PluginContext.Log, "result != null");
                                return result;
                            }
                            else
                            {
                                PluginLog.FinishMethod(PluginContext.Log, "return null");
                                return null;
                            }
                        }
                        break;
                    case StateType.ClientFound:
                        PluginLog.FinishMethod(PluginContext.Log);
                        // The new data holds only the membership found by the dialog; merging with
                        // earlier members of the order happens later in ProcessStorage.
                        return new GarvoliaData
                        {
                            orderId = order.Id,
                            clients = new List<Membership>(1) { findCard.Result.membership }
                        };

                }
            } while (repeat);

            PluginLog.FinishMethod(PluginContext.Log);
            return result;
        }

        /// <summary>
        /// Returns true to show the search dialog again, false to stop; result is set only when
        /// registration and the follow-up member lookup both succeed.
        /// </summary>
        private static bool HandleErrorState(FindCard findCard, IOrder order, out GarvoliaData result)
        {
            PluginLog.StartMethod(PluginContext.Log);

            result = null;

            string caption = strings.Customer_is_not_a_member;
            // The message shown is the first error returned with the dialog result, falling back
            // to a fixed text when there is none.
            string text = findCard.Result?.errors?.FirstOrDefault()?.message ?? "Something wrong";

            (bool retry, bool register) = ShowMessage(caption, text, strings.Try_again, strings.Cancel, strings.Register);

            if (register)
            {
                // When the language_select setting is off, English is used without asking.
                string language = Settings.Default.language_select ? ChooseLanguage() : Language.English.GetEnumValue();

                Garvolia.Register(findCard.Customer, language);

                // After registering, the member is fetched with the current order as its purchase
                // so the returned membership matches what a normal search would give.
                var response = Garvolia.GetMemberDetails(new MemberDetailesRequest 
                { 
                    customer = findCard.Customer,
                    purchase = order is null ? null : GetPurchase(order)
                });

                // Any status other than "ok", or a null response, sends the user back to the
                // search dialog.
                if (response?.status == "ok")
                {
                    // The response membership gets the dialog's customer so UpdateData can later
                    // query this member again.
                    response.membership.customer = findCard.Customer;
                    result = new GarvoliaData
                    {
                        orderId = order.Id,
                        clients = new List<Membership>(1) { response.membership }
                    };

                    PluginLog.FinishMethod(PluginContext.Log, "Registration was successful - do not try again");
                    return false;
                }
                else
                {
                    PluginLog.FinishMethod(PluginContext.Log, "Need to try again");
                    return true;
                }
            }
            else if (retry)
            {
                PluginLog.FinishMethod(PluginContext.Log, "User wants to try again");
                return true;
            }
            else
            {
                PluginLog.FinishMethod(PluginContext.Log, "The user cancels the operation");
                return false;
            }
        }

        /// <summary>
        /// The window's Register flag selects French, its Result flag selects English, and neither
        /// selects German; the chosen value is returned as the enum's string form.
        /// </summary>
        private static string ChooseLanguage()
        {
            (bool dutch, bool french) = ShowMessage(strings.Choose_language, strings.Please_choose_language, strings.English, strings.Dutch, strings.French);

            var language = french ? Language.French
                                  : dutch ? Language.English
                                          : Language.German;

            return language.GetEnumValue();
        }

        /// <summary>
        /// Appends the new member to the order's stored list and demotes the others, or stores the
        /// result as new data when the order has none. Returns null on a duplicate phone number.
        /// </summary>
        private static GarvoliaData ProcessStorage(GarvoliaData result, IOrder order)
        {
            PluginLog.StartMethod(PluginContext.Log);

            Membership newMembership = result.clients?.FirstOrDefault();

            if (newMembership is null) return result;

            var data = Storage.GetData(order.Id);

            if (data != null)
            {
                PluginLog.DebugInfo(PluginContext.Log, $"Old is not null, adding {newMembership.phoneNumber}");

                if (data.clients != null)
                {
                    foreach (var membership in data.clients)
                    {
                        // Members are compared by phone number only; a match shows a warning and
                        // stops the merge without storing.
                        if (membership.phoneNumber == newMembership.phoneNumber)
                        {
                            PluginContext.Operations.AddWarningMessage("Duplicate client", "Garvolia");
                            return null;
                        }
                        membership.main = false;
                    }
                }

                // Only the phone number, the customer and the main flag are copied into the stored
                // entry; the customer lets a refresh query this member again. The full membership
                // found by the dialog is still returned to the caller.
                var temp = new Membership
                {
                    phoneNumber = newMembership.phoneNumber,
                    customer = newMembership.customer,
                    main = true
                };

                // The client list may be null, as the check above allows.
                data.clients ??= new List<Membership>();
                data.clients.Add(temp);

                // The stored list now ends with the new member, the only one flagged main, which
                // DeleteGuest relies on when it promotes the last remaining entry.
                Storage.AddOrUpdateData(data);
            }
            else
            {
                PluginLog.DebugInfo(PluginContext.Log, $"Old is null, adding {newMembership.phoneNumber} " +
                                        $"orderId {result.orderId} ");

                // With no stored data for the order, the new result is stored as it is, with its
                // single membership flagged main.
                newMembership.main = true;
                Storage.AddOrUpdateData(result);
            }

            PluginLog.FinishMethod(PluginContext.Log);
            return result;
        }

        /// <summary>
        /// Shows a modal yes/no window on the UI dispatcher and returns its Result and Register
        /// flags; callers give their own meaning to each flag.
        /// </summary>
        public static (bool result, bool register) ShowMessage(string caption, string text, string yes_text, string no_text, string register_text = null)
        {
            PluginLog.StartMethod(PluginContext.Log);

            bool result = false;
            bool register = false;

            Application.Current.Dispatcher.Invoke(() =>
            {
                YesNoWindow yesNoWindow = new YesNoWindow(caption, text, yes_text, no_text, register_text);
                yesNoWindow.ShowDialog();

                result = yesNoWindow.Result;
                register = yesNoWindow.Register;
            });

            PluginLog.FinishMethod(PluginContext.Log, $"result is: {result}, register is {register}");
            return (result, register);
        }

        /// <summary>
        /// Flattens the redeemable assets into one entry per benefit, so an asset with two benefits
        /// yields two entries sharing its key. Non-redeemable assets and those without benefits add
        /// nothing.
        /// </summary>
        internal static List<RedeemA> GetAssets(GetBenefitsResponse benefits)
        {
            PluginContext.Log.Info("GetAssets");

            List<RedeemA> assets = new List<RedeemA>();

            if (benefits.redeemAssets != null)
            {
                foreach (RedeemAsset a in benefits.redeemAssets.Where(a => a.redeemable))
                {
                    if (a.benefits != null)
                    {
                        foreach (Benefit b in a.benefits)
                        {
                            assets.Add(new RedeemA { key = a.key,
                                appliedAmount = b.sum });
                        }
                    }
                }
            }

            return assets;
        }
        /// <summary>
        /// Same flattening for deals, keeping only deals whose nonRedeemableCause is null.
        /// </summary>
        internal static List<RedeemA> GetDeals(GetBenefitsResponse benefits)
        {
            PluginContext.Log.Info("GetDeals");

            List<RedeemA> deals = new List<RedeemA>();

            if (benefits.deals != null)
            {
                foreach (Deal d in benefits.deals.Where(a => a.nonRedeemableCause == null))
                {
                    if (d.benefits != null)
                    {
                        foreach (Benefit b in d.benefits)
                        {
                            deals.Add(new RedeemA
                            {
                                key = d.key,
                                appliedAmount = b.sum
                            });
                        }
                    }
                }
            }

            return deals;
        }

        /// <summary>
        /// Amounts are in cents, converted by an int cast that truncates toward zero. The response,
        /// when given, is passed on to build the items and changes only what is logged.
        /// </summary>
        internal static Purchase GetPurchase(IOrder order, GetBenefitsResponse response = null)
        {
            PluginLog.StartMethod(PluginContext.Log);

            int discount = 0;

            Purchase purchase = new Purchase
            {
                transactionId = order.Id.ToString(),
                openTime = order.OpenTime
            };

            // With UseOfficeDiscount, the total is the full sum minus all applied discounts; for
            // example a full sum of 12.345 with 2.00 of discounts gives 1034.5, which becomes
            // 1034.
            if (Settings.Default.UseOfficeDiscount)
            {
                decimal discountSum = order.AppliedDiscounts.Sum(x => x.DiscountSum);

                purchase.totalAmount = (int)((order.FullSum - discountSum) * 100);
            }
            else
            {
                // Otherwise the order's result sum is used; 12.345 becomes 1234, and the local
                // discount stays 0.
                purchase.totalAmount = (int)(order.ResultSum * 100) - discount;
            }

            purchase.orderType = $"{order.OrderType?.Name}" + (string.IsNullOrEmpty(order.OriginName) ? "" : $", {order.OriginName}");
            purchase.employee = order.Waiter?.Name;

            purchase.items = new List<Item>();
            purchase.items.AddRange(ItemFactory.OrderItems.GetOrderItems(order, response));

            // Tax is sent only when prices exclude VAT, summing item taxes with missing values
            // counted as 0; otherwise it is null.
            purchase.totalTaxAmount = !Settings.Default.VatIncluded ? purchase.items?.Sum(i => i.TotalTaxAmount ?? 0) : null;

            purchase.meansOfPayment = new List<PaymentMean>();

            // Only cash and card payments are sent; card payments made with the Bonus payment type
            // are left out, and other payment kinds are skipped.
            foreach (IPaymentItem paymentItem in order.Payments)
            {
                if (paymentItem.Type.Kind == Resto.Front.Api.Data.Payments.PaymentTypeKind.Cash)
                {
                    purchase.meansOfPayment.Add(new PaymentMean
                    {
                        type = "cash",
                        amount = (int)Math.Truncate(paymentItem.Sum * 100)
                    });
                }
                else if (!paymentItem.Type.Id.Equals(Subscription.Bonus?.Id) &&
                         paymentItem.Type.Kind == Resto.Front.Api.Data.Payments.PaymentTypeKind.Card)
                {
                    purchase.meansOfPayment.Add(new PaymentMean
                    {
                        type = "card",
                        amount = (int)Math.Truncate(paymentItem.Sum * 100)
                    });
                }
            }

            // Payments stored for the order are sent as negative means, one per stored response;
            // amounts 300 and 200 give a single entry of -500.
            List<PaymentResponse> payment = Storage.GetData(order.Id)?.payments;

            if (payment != null)
            {
                foreach (PaymentResponse p in payment)
                {
                    purchase.meansOfPayment.Add(new PaymentMean
                    {
                        type = p.type,
                        amount = -p.payments.Sum(a => a.amount)
                    });
                }
            }

            if (response != null)
            {
                PluginLog.FinishMethod(PluginContext.Log, "purchase", purchase);
                return purchase;
            }
            else
            {
                PluginLog.FinishMethod(PluginContext.Log);
                return purchase;
            }
        }

        /// <summary>
        /// Refreshes each stored member that has a customer with fresh details for the current
        /// order. Members without a customer or without a returned membership are dropped, because
        /// the new list replaces the old one. Any exception is logged and yields null.
        /// </summary>
        internal static GarvoliaData UpdateData(IOrder order)
        {
            PluginLog.StartMethod(PluginContext.Log);

            try
            {
                GarvoliaData data = Storage.GetData(order.Id);
                if (data != null && data.clients != null)
                {
                    List<Customer> customers = data.clients.Select(a => a.customer).Where(a => a != null).ToList();

                    List<Membership> memberships = new List<Membership>();

                    foreach (Customer customer in customers)
                    {
                        // The purchase is rebuilt for each customer, so every request reflects the
                        // order as it is at that moment.
                        Purchase purchase = GetPurchase(order);

                        MemberDetailsResponse member = Garvolia.GetMemberDetails(new MemberDetailesRequest
                        {
                            customer = customer,
                            purchase = purchase
                        });

                        if (member != null && member.membership != null)
                        {
                            member.membership.customer = customer;
                            memberships.Add(member.membership);
                        }
                    }

                    data.clients = memberships;
                }

                Storage.AddOrUpdateData(data);
                PluginLog.FinishMethod(PluginContext.Log);
                return data;
            }
            catch (Exception ex)
            {
                PluginLog.DebugError(PluginContext.Log, ex);
                PluginLog.FinishMethod(PluginContext.Log, "return null");
                return null;
            }
        }

        /// <summary>
        /// Sums, in cents, the payments made with either discount payment type, truncating each
        /// payment separately; payments of 1.999 and 2.999 give 199 + 299 = 498.
        /// </summary>
        private static int CalculateDiscount(IOrder order)
        {
            int sum = 0;

            foreach (IPaymentItem paymentItem in order.Payments)
            {
                if (paymentItem.Type.Id.Equals(Subscription.Discount?.Id) || paymentItem.Type.Id.Equals(Subscription.DiscountAnonymous?.Id))
                {
                    sum += (int)Math.Truncate(paymentItem.Sum * 100);
                }
            }

            return sum;
        }
    }
}
