/*
 * Builds a purchase calculation request from a front-office order, sends it to a cloud loyalty
 * service and caches the answer per order in Storage. SendPurchase re-reads the order and converts
 * its items to rows through GetRows. It posts the request with CloudApi.SetPurchase, then replaces
 * the stored entry for that order, saves and syncs it. SetTypes later takes a response and a row
 * list built with ids kept, and passes per-row discounts and bonus figures to CloudPayments.
 * ShowMessage runs a yes/no dialog on the UI thread and hands back the choice.
 */
using braratro.Keyboard;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Resto.Front.Api.GarvaVex
{
    public static class Helper
    {
        #region [+] Purchase ...
        public static CloudData SendPurchase(IOrder Order, Client client, CloudData cloud_data)
        {
            // The order is fetched again by id, so items, cashier and sums come from its current
            // state rather than from the passed-in object.
            Order = PluginContext.Operations.GetOrderById(Order.Id);

            if (cloud_data != null)
            {
                // An entry already marked processed is returned unchanged, and no request is sent.
                if (cloud_data.processed == true)
                {
                    return cloud_data;
                }
            }

            var query = new PurchaseRequest()
            {
                txid = Order.Id.ToString()
            };
            // The cashier falls back to the waiter, then to the literal "1". Of the client, only
            // card and phone are sent. The promocode and bonus amount carry over from the previous
            // cloud data, with bonus defaulting to 0. executedAt is local time with its UTC
            // offset.
            var calc = new CalculationQuery()
            {
                cashier = new Cashier()
                {
                    code = Order.Cashier?.Id.ToString() ?? Order.Waiter?.Id.ToString() ?? "1",
                    name = Order.Cashier?.Name.ToString() ?? Order.Waiter?.Name.ToString() ?? "1"
                },
                shop = new Shop()
                {
                    code = Properties.Settings.Default.shop_code,
                    name = Properties.Settings.Default.shop_name
                },
                client = client != null ? new Client()
                {
                    card = client?.cardString,
                    phoneNumber = client?.phoneNumber
                }
                : null,
                rows = GetRows(Order, Order.Items),
                promocode = cloud_data?.promocode,
                executedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                applyBonuses = cloud_data?.bonus ?? 0
            };

            query.calculationQuery = calc;

            // A null response is treated as having no connection. An error is shown and the stored
            // entry for the order is removed and saved, so a later call starts fresh.
            PurchaseResponse purchase = CloudApi.SetPurchase(query);

            if (purchase == null)
            {
                PluginContext.Operations.AddErrorMessage("Отсутствие интернета на кассе. Обратитесь к администратору", "GarvaVex");
                Storage.RemoveData(Order.Id);
                Storage.Save();
                return null;
            }

            // On error code 17, whatever Storage already holds for the order is returned, which
            // may be null, and nothing is updated.
            if (purchase.errorCode == 17)
            {
                return Storage.GetData(Order.Id);
            }

            if (client != null)
            {
                PluginContext.Operations.AddNotificationMessage($"Карта лояльности {client?.fullName} / Доступно для списания: {purchase?.calculationResult?.bonuses?.maxToApply} бон.",
                    "GarvaVex", Properties.Settings.Default.notification_timeout);
            }


            // Rows are rebuilt with setid true so that the stored copy keeps item ids. SetTypes
            // relies on those ids to map response rows back to order items.
            CloudData data = new CloudData()
            {
                orderId = Order.Id,
                client = client,
                processed = false,
                purchase = purchase,
                rows = GetRows(Order, Order.Items, true),
                sum = Order.FullSum,
                bonus = cloud_data?.bonus ?? 0
            };

            // Removing before adding keeps a single entry per order. Save runs before Sync.
            Storage.RemoveData(Order.Id);
            Storage.AddData(data);
            Storage.Save();
            Storage.Sync(Order.Id);
            return data;
        }

        #endregion

        #region [+] SetTypes ...
        /// <summary>
        /// Response rows are matched to rows by position, so rows must be the list GetRows built
        /// for the same order with setid true. Rows[index].Id.Value throws if an id was cleared.
        /// Each row's discount is offer + rounding + promocode. For example, 10 + 0.5 + 0 gives
        /// 10.5. Rows totalling 0 are left out of the per-item list but still count in the sum.
        /// </summary>
        internal static void SetTypes(PurchaseResponse response, List<Row> rows, IOperationService operations, Guid orderId)
        {
            // With no calculation result or no rows, the total becomes 0.
            var discountsum = response?.calculationResult?.rows?.Sum(a => a.discounts.offer + a.discounts.rounding + a.discounts.promocode) ?? 0;
            var discounts = response.calculationResult?.rows?.Select((a, index) => (rows[index].Id.Value, a.discounts.offer + a.discounts.rounding + a.discounts.promocode)).Where(a => a.Item2 > 0).ToList() ?? new List<(Guid, decimal)>();

            CloudPayments.SetType(CloudPayments.Discount, orderId, discountsum, discountsum, discountsum, operations, discounts);

            // The promocode type is always set with zero amounts.
            CloudPayments.SetType(CloudPayments.Promocode, orderId, 0, 0, 0, operations);

            // Bonus passes the applied amount and maxToApply, each 0 when missing.
            CloudPayments.SetType(CloudPayments.Bonus, orderId, response.calculationResult?.bonuses?.applied ?? 0, 0, response.calculationResult?.bonuses?.maxToApply ?? 0, operations);
        }

        #endregion

        #region [+] ShowMessage
        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the dialog closes, so this can be called from
        /// a non-UI thread and still return the user's answer.
        /// </summary>
        public static bool ShowMessage(string caption, string text, string yes_text, string no_text)
        {
            bool result = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new YesNoWindow(caption, text, yes_text, no_text);

                window.ShowDialog();
                result = window.Result;
            });

            return result;
        }
        #endregion

        #region [+] GetRows
        /// <summary>
        /// Flattens non-deleted order items into request rows. A product item gives one row plus
        /// one row per assigned modifier. A compound item gives rows for its primary and secondary
        /// components, their modifiers and its common modifiers. Other item types are only logged.
        /// Ids are cleared unless setid is true.
        /// </summary>
        public static List<Row> GetRows(IOrder order, IReadOnlyList<IOrderRootItem> items, bool setid = false)
        {
            var rows = new List<Row>();

            foreach (var i in items)
            {
                if (i.Deleted)
                {
                    continue;

                }

                if (i is IOrderProductItem)
                {
                    var item = i as IOrderProductItem;
                    var price = item.Price;

                    // manualDiscount starts as list price times amount minus the resulting sum.
                    // For example, price 100, amount 2 and result 170 give 30.
                    var row = new Row()
                    {
                        qty = (i as IOrderProductItem).Amount,
                        Id = i.Id,
                        product = new Product()
                        {
                            blackPrice = price,
                            sku = (i as IOrderProductItem).Product.Number,
                            title = (i as IOrderProductItem).Product.Name,
                            externalId = (i as IOrderProductItem).Product.Id.ToString(),
                            category = (i as IOrderProductItem).Product.Category?.Name,
                            categoryExternalId = (i as IOrderProductItem).Product.Category?.Id.ToString()
                        },
                        manualDiscount = (i as IOrderProductItem).Price * (i as IOrderProductItem).Amount - (i as IOrderProductItem).ResultSum

                    };
                    // Amounts that applied order discounts attribute to this item are subtracted,
                    // so that what is left is the reduction not covered by them. In the example,
                    // 30 − 20 leaves 10. The guard checks Discounts, but the sum reads
                    // AppliedDiscounts.
                    if (order.Discounts.Count > 0)
                    {
                        row.manualDiscount -= order.AppliedDiscounts
                                            .Where(a => a.DiscountSumByOrderItemId != null)
                                            .SelectMany(a => a.DiscountSumByOrderItemId)
                                            .Where(a => a.Key == i.Id)
                                            .Sum(a => a.Value);

                    }
                    // A negative result, where the result sum exceeds price times amount, is
                    // clamped to 0.
                    if (row.manualDiscount < 0)
                        row.manualDiscount = 0;

                    rows.Add(row);

                    foreach (var modifier in (i as IOrderProductItem).AssignedModifiers)
                    {
                        // Modifier rows carry no category or external id. Their discount is
                        // computed the same way but without order-discount subtraction.
                        var modrow = new Row()
                        {
                            Id = modifier.Id,
                            qty = modifier.Amount,
                            product = new Product()
                            {
                                title = modifier.Product.Name,
                                blackPrice = modifier.Price,
                                sku = modifier.Product.Number
                            },
                            manualDiscount = modifier.Price * modifier.Amount - modifier.ResultSum

                        };

                        if (modrow.manualDiscount < 0)
                            modrow.manualDiscount = 0;

                        rows.Add(modrow);
                    }

                }
                else if (i is IOrderCompoundItem)
                {
                    // Compound rows get no manualDiscount. Each component row uses the compound
                    // item's Amount rather than a component amount.
                    var item = i as IOrderCompoundItem;

                    if (item.PrimaryComponent != null)
                    {
                        rows.Add(new Row()
                        {
                            Id = item.PrimaryComponent.Id,
                            qty = item.Amount,
                            product = new Product()
                            {
                                title = item.PrimaryComponent.Product.Name,
                                blackPrice = item.PrimaryComponent.Price,
                                sku = item.PrimaryComponent.Product.Number
                            }
                        });

                        if (item.PrimaryComponent.Modifiers.Count > 0)
                        {
                            foreach (var modifier in item.PrimaryComponent.Modifiers)
                            {
                                rows.Add(new Row()
                                {
                                    Id = modifier.Id,
                                    qty = modifier.Amount,
                                    product = new Product()
                                    {
                                        title = modifier.Product.Name,
                                        blackPrice = modifier.Price,
                                        sku = modifier.Product.Number
                                    }
                                });
                            }
                        }
                    }

                    if (item.SecondaryComponent != null)
                    {
                        rows.Add(new Row()
                        {
                            Id = item.SecondaryComponent.Id,
                            qty = item.Amount,
                            product = new Product()
                            {
                                title = item.SecondaryComponent.Product.Name,
                                blackPrice = item.SecondaryComponent.Price,
                                sku = item.SecondaryComponent.Product.Number
                            }
                        });

                        if (item.SecondaryComponent.Modifiers.Count > 0)
                        {
                            foreach (var modifier in item.SecondaryComponent.Modifiers)
                            {
                                rows.Add(new Row()
                                {
                                    Id = modifier.Id,
                                    qty = modifier.Amount,
                                    product = new Product()
                                    {
                                        title = modifier.Product.Name,
                                        blackPrice = modifier.Price,
                                        sku = modifier.Product.Number
                                    }
                                });
                            }
                        }
                    }

                    foreach (var modifier in item.CommonModifiers)
                    {
                        rows.Add(new Row()
                        {
                            Id = modifier.Id,
                            qty = modifier.Amount,
                            product = new Product()
                            {
                                title = modifier.Product.Name,
                                blackPrice = modifier.Price,
                                sku = modifier.Product.Number
                            }
                        });
                    }


                }
                else
                {
                    // Unrecognised item types add no row. Their id and type name are written to
                    // the log.
                    PluginContext.Log.Info(i.Id + " " + i.GetType().FullName.ToString());
                }

            }

            // The outgoing request gets rows with null ids. Only the stored copy keeps them.
            if (setid == false)
            {
                rows.ForEach(a =>
                {
                    a.Id = null;
                });
            }
            return rows;
        }
        #endregion
    }
}
