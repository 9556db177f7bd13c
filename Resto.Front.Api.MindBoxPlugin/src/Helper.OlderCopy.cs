/*
 * Connects a POS order to the Mindbox loyalty API. It turns the order's items into Mindbox request
 * lines, sends preorder, order, return and status-change calls through MindBox, and writes the
 * answer back into the order as the plugin's flexible discount and a bonus payment item. Each
 * order's StorageData, held by Storage and keyed by order Id, carries the linked customer, promo
 * code, requested bonus withdrawal, last response and a State value. Most methods read that
 * record, change it, and call Storage.Save. Payment, ReturnPayment and Rollback move State forward
 * or back and return early when the record is already in the target state, so repeated calls make
 * no second Mindbox request.
 */
using braratro.Keyboard;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Resto.Front.Api.MindBoxPlugin {
    public static class Helper {
        /// <summary>
        /// Sends the order to Mindbox as a preorder and returns Mindbox's calculation, or null when
        /// there is nothing to price or any exception is thrown (the exception is logged). When a
        /// customer is stored the request carries its mindboxId and goes to AuthorizedPreorder,
        /// otherwise to AnonymousPreorder. The error string from either call is dropped, so callers
        /// see only the response. Clearing a rejected promo code changes the caller's data object
        /// in place, and this method never calls Storage.Save.
        /// </summary>
        public static PrechequeResponse UpdatePrecheque(StorageData data, IOrder order, bool show_promocode_error = false) {
            try {
                // The null-conditional chain lets a call with no stored data still log, with an
                // empty id.
                PluginContext.Log.Info("UpdatePrecheque " + data?.customer?.ids?.mindboxId);
                // There are three exits: a zero result sum, no items, and items that are all
                // marked deleted. The last one matters because GetLines skips deleted items and
                // would otherwise send an empty line list. order itself must not be null, or the
                // outer catch turns the call into a null result.
                if (order.ResultSum == 0 || order.Items.Count == 0 || order.Items.Where(a => !a.Deleted).Count() == 0)
                    return null;
                PrechequeRequest request = new PrechequeRequest();
                // data.customer.ids is read without a null check. A customer whose ids are missing
                // throws, and the outer catch then returns null.
                if (data != null && data.customer != null) {
                    request.customer = new Customer {
                        ids = new Ids {
                            mindboxId = data.customer.ids.mindboxId
                        },
                    };
                }
                request.pointOfContact = MindBox.PointId;
                // customFields is an anonymous object, so it is serialized with a single cashier
                // field; that field is null when the order has no waiter. Lines come from
                // GetLines, so deleted items are left out here too.
                request.order = new Order {
                    customFields = new {
                        cashier = order.Waiter?.Name
                    },
                    lines = GetLines(order)
                };
                // The withdrawal is tied to the balance type whose systemName comes from the
                // balance_name setting. Payment, by contrast, sends bonusPoints with no balance
                // type.
                if (data?.withdraw == true) {
                    request.order.bonusPoints = new List<BonusPoint> { new BonusPoint { amount = data.withdrawamount, balanceType = new BalanceType { ids = new Ids { systemName = Properties.Settings.Default.balance_name } } } };
                }
                if (data != null && !string.IsNullOrEmpty(data.promocode)) {
                    request.order.coupons = new List<Coupon> { new Coupon {
                            ids = new Ids {
                                code = data.promocode
                            }
                        } };
                }
                PrechequeResponse response = null;
                // A request counts as authorized exactly when the customer block was filled in
                // above, so this branch follows whether a customer is stored.
                if (request.customer != null) {
                    response = MindBox.AuthorizedPreorder(request, out string error);
                } else {
                    response = MindBox.AnonymousPreorder(request, out string error);
                }
                // When the coupon is not CanBeUsed, the error is shown on the UI thread, the promo
                // code is dropped from the stored data and from the request, and the precheque is
                // asked for again without the coupon.
                if (show_promocode_error && !string.IsNullOrEmpty(data?.promocode)) {
                    // When the response is null or has no coupon info, the status here is null and
                    // so not "CanBeUsed". The dialog then shows GetError(null), which is the
                    // default unknown-error message, and the request is still sent again without
                    // the coupon.
                    if (response?.order.couponsInfo?.FirstOrDefault()?.coupon?.status != "CanBeUsed") {
                        // The dialog is a WPF window, so it has to be built and shown on the UI
                        // thread through the dispatcher. Invoke blocks until the cashier closes
                        // it, and only then is the retry sent.
                        Application.Current.Dispatcher.Invoke(() => {
                            new OkWindow("Ошибка", GetError(response?.order.couponsInfo?.FirstOrDefault()?.coupon?.status)).ShowDialog();
                        });
                        // The coupon has to go from both places. Removing it from data keeps later
                        // recalculations from sending it again, and removing it from request lets
                        // the retry below be priced without it.
                        data.promocode = null;
                        request.order.coupons = null;
                        if (request.customer != null) {
                            response = MindBox.AuthorizedPreorder(request, out string error);
                        } else {
                            response = MindBox.AnonymousPreorder(request, out string error);
                        }
                    }
                }
                return response;
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
            }
            // This line is reached only after an exception. Callers such as SetPaymentTypes read a
            // null result as "no Mindbox discount".
            return null;
        }

        /// <summary>
        /// Undoes a registered payment. It resets the stored state to New and asks Mindbox to set
        /// the order's lines to the return status. A record that is already New returns at once and
        /// makes no call. A missing record or a Mindbox error string raises
        /// PaymentActionFailedException, and any other exception is wrapped in one. The state is
        /// set to New before the call and the finally block saves it, so the record reads New even
        /// when Mindbox reports an error.
        /// </summary>
        internal static void Rollback(Guid orderId) {
            try {
                var data = Storage.GetData(orderId);
                if (data != null) {
                    if (data.state == State.New) return;
                    data.state = State.New;
                    // The order is identified only by its POS Guid, sent as externalId. This is
                    // the same value Payment puts in its request, which lets Mindbox match the
                    // two.
                    MindBox.ChangeState(new ChangeStatusRequest { order = new Order { ids = new Ids { externalId = orderId.ToString() } }, orderLinesStatus = "braratroReturn" }, out string error);
                    if (!string.IsNullOrEmpty(error)) {
                        throw new PaymentActionFailedException(error);
                    }
                } else {
                    throw new PaymentActionFailedException("Не привязан клиент");
                }
            } catch (PaymentActionFailedException ex) {
                PluginContext.Log.Error(ex.ToString());
                throw;
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            } finally {
                Storage.Save(orderId);
            }
        }

        /// <summary>
        /// Flattens the order's non-deleted items into Mindbox order lines in a fixed order. A
        /// product item comes first, followed by its assigned modifiers. A compound item gives its
        /// primary component and that component's modifiers, then its secondary component and
        /// modifiers, then its common modifiers. Each lineId is the POS Guid of the item, component
        /// or modifier, and SetPaymentTypes parses it back to spread the Mindbox discount over
        /// those Guids.
        /// </summary>
        private static List<Line> GetLines(IOrder order) {
            List<Line> items = new List<Line>();
            int line = 1;
            foreach (var orderitem in order.Items.Where(a => !a.Deleted)) {
                if (orderitem is IOrderProductItem) {
                    var productItem = orderitem as IOrderProductItem;

                    // A product line uses the order item's own Price and Amount. Its
                    // requestedPromotions list the other discounts already on it, or is null when
                    // the item has no discount. Every line is sent with the paid status
                    // externalId.
                    items.Add(new OrderLine {
                        product = new Product {
                            ids = GetIds(productItem.Product)
                        },
                        lineId = productItem.Id.ToString(),
                        lineNumber = (line++).ToString(),
                        quantity = productItem.Amount,
                        basePricePerItem = productItem.Price,
                        minPricePerItem = 0.0m,
                        type = "IOrderProductItem",
                        status = new Status {
                            ids = new Ids {
                                externalId = "braratroPaid"
                            }
                        },
                        requestedPromotions = GetRequestedPromotions(productItem, order)
                    });
                    foreach (var mod in productItem.AssignedModifiers) {
                        items.Add(new OrderLine {
                            product = new Product {
                                ids = GetIds(mod.Product)
                            },
                            lineId = mod.Id.ToString(),
                            lineNumber = (line++).ToString(),
                            quantity = mod.Amount,
                            basePricePerItem = mod.Price,
                            minPricePerItem = 0.0m,
                            type = "IOrderModifierItem",
                            status = new Status {
                                ids = new Ids {
                                    externalId = "braratroPaid"
                                }
                            },
                            requestedPromotions = GetRequestedPromotions(mod, order)
                        });
                    }
                }

                // This is a separate check rather than an else, so an item type is tested against
                // both interfaces. Compound items are written out component by component, never as
                // one line.
                if (orderitem is IOrderCompoundItem) {
                    var CompoundItem = orderitem as IOrderCompoundItem;

                    // A component line takes its quantity from the compound item's Amount, not
                    // from the component. Component lines and component-modifier lines carry no
                    // requestedPromotions, so discounts on them are not reported to Mindbox.
                    if (CompoundItem.PrimaryComponent != null) {
                        var com = CompoundItem.PrimaryComponent;
                        items.Add(new OrderLine {
                            product = new Product {
                                ids = GetIds(com.Product)
                            },
                            lineId = com.Id.ToString(),
                            lineNumber = (line++).ToString(),
                            quantity = CompoundItem.Amount,
                            basePricePerItem = com.Price,
                            minPricePerItem = 0.0m,
                            type = "IOrderCompoundItemComponent",
                            status = new Status {
                                ids = new Ids {
                                    externalId = "braratroPaid"
                                }
                            },
                        });
                        foreach (var mod in com.Modifiers) {
                            items.Add(new OrderLine {
                                product = new Product {
                                    ids = GetIds(mod.Product)
                                },
                                lineId = mod.Id.ToString(),
                                lineNumber = (line++).ToString(),
                                quantity = mod.Amount,
                                basePricePerItem = mod.Price,
                                minPricePerItem = 0.0m,
                                type = "IOrderModifierItem",
                                status = new Status {
                                    ids = new Ids {
                                        externalId = "braratroPaid"
                                    }
                                },
                            });
                        }
                    }
                    if (CompoundItem.SecondaryComponent != null) {
                        var com = CompoundItem.SecondaryComponent;
                        items.Add(new OrderLine {
                            product = new Product {
                                ids = GetIds(com.Product)
                            },
                            lineId = com.Id.ToString(),
                            lineNumber = (line++).ToString(),
                            quantity = CompoundItem.Amount,
                            basePricePerItem = com.Price,
                            minPricePerItem = 0.0m,
                            type = "IOrderCompoundItemComponent",
                            status = new Status {
                                ids = new Ids {
                                    externalId = "braratroPaid"
                                }
                            }
                        });
                        // For secondary-component modifiers the base price is worked out as
                        // ResultSum divided by Amount; for example, 90 over 2 gives 45. Every
                        // other modifier uses its Price. A zero Amount makes the decimal division
                        // throw, and the caller's catch handles it.
                        foreach (var mod in com.Modifiers) {
                            items.Add(new OrderLine {
                                product = new Product {
                                    ids = GetIds(mod.Product)
                                },
                                lineId = mod.Id.ToString(),
                                lineNumber = (line++).ToString(),
                                quantity = mod.Amount,
                                basePricePerItem = mod.ResultSum / mod.Amount,
                                minPricePerItem = 0.0m,
                                type = "IOrderModifierItem",
                                status = new Status {
                                    ids = new Ids {
                                        externalId = "braratroPaid"
                                    }
                                }
                            });
                        }
                    }
                    // Common modifiers of a compound item, like product modifiers, carry their
                    // requested promotions.
                    foreach (var mod in CompoundItem.CommonModifiers) {
                        items.Add(new OrderLine {
                            product = new Product {
                                ids = GetIds(mod.Product)
                            },
                            lineId = mod.Id.ToString(),
                            lineNumber = (line++).ToString(),
                            quantity = mod.Amount,
                            basePricePerItem = mod.Price,
                            minPricePerItem = 0.0m,
                            type = "IOrderModifierItem",
                            status = new Status {
                                ids = new Ids {
                                    externalId = "braratroPaid"
                                }
                            },
                            requestedPromotions = GetRequestedPromotions(mod, order)
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Tells Mindbox which non-Mindbox discounts are already on a product item, so it can price
        /// on top of them. Returns null when the item has no discount. alreadyDiscounted starts at
        /// the item's total discount, and every discount found is taken off it, the plugin's own
        /// included. Example: Cost 100, ResultSum 80 gives 20. A per-item discount A of 15 is
        /// listed and leaves 5. One order-wide discount B of 30 on an order with FullSum 600 gives
        /// a share of 100 × 30 / 600 = 5, which is listed and leaves 0. The result is [A 15, B 5].
        /// </summary>
        private static List<RequestedPromotion> GetRequestedPromotions(IOrderProductItem item, IOrder order) {
            if (item.ResultSum == item.Cost)
                return null;
            List<RequestedPromotion> list = new List<RequestedPromotion>();
            decimal alreadyDiscounted = item.Cost - item.ResultSum;
            // Only discounts with a per-item breakdown are read here, and only when that breakdown
            // has an entry for this item's Id.
            foreach (var dis in order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId != null)) {
                if (dis.DiscountSumByOrderItemId.ContainsKey(item.Id)) {
                    // The plugin's own discount type is left out of the list so Mindbox is not
                    // sent its own discount. Its amount is still taken off the remainder on the
                    // next line.
                    if (dis.Discount.DiscountType.Id != MindBoxPlugin.DiscountType.Id) {
                        list.Add(new RequestedPromotion {
                            type = "discount",
                            amount = dis.DiscountSumByOrderItemId[item.Id],
                            promotion = new Promotion {
                                name = dis.Discount.DiscountType.Name,
                                ids = new Ids {
                                    externalId = dis.Discount.DiscountType.Id.ToString()
                                }
                            }
                        });
                    }
                    alreadyDiscounted -= dis.DiscountSumByOrderItemId[item.Id];
                }
            }
            // Order-wide discounts are spread by the item's share of the order's FullSum, then
            // divided by how many order-wide discounts there are. With two such discounts, each
            // share is half the proportional amount. A FullSum of zero makes the division throw.
            var orderDiscounts = order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId == null).ToList();
            foreach (var dis in orderDiscounts) {
                var share = dis.DiscountSum * item.Cost / order.FullSum / orderDiscounts.Count;
                if (dis.Discount.DiscountType.Id != MindBoxPlugin.DiscountType.Id) {
                    list.Add(new RequestedPromotion {
                        type = "discount",
                        amount = share,
                        promotion = new Promotion {
                            name = dis.Discount.DiscountType.Name,
                            ids = new Ids {
                                externalId = dis.Discount.DiscountType.Id.ToString()
                            }
                        }
                    });
                }
                // Runs for every order-wide discount: the item's share is taken off the remainder,
                // the plugin's own included, as in the per-item loop above.
                alreadyDiscounted -= share;
            }
            // Whatever difference is left, for example from rounding the proportional shares, is
            // added to the last listed promotion. When the list is empty nothing is adjusted, and
            // an empty list is returned, not null.
            if (alreadyDiscounted != 0 && list.Count > 0) {
                list.LastOrDefault().amount += alreadyDiscounted;
            }
            return list;
        }

        /// <summary>
        /// Same algorithm as the product overload, applied to a modifier's Cost, ResultSum and Id.
        /// The modifier's own per-item discount entries and its proportional share of order-wide
        /// discounts make up the list.
        /// </summary>
        private static List<RequestedPromotion> GetRequestedPromotions(IOrderModifierItem item, IOrder order) {
            if (item.ResultSum == item.Cost)
                return null;
            List<RequestedPromotion> list = new List<RequestedPromotion>();
            decimal alreadyDiscounted = item.Cost - item.ResultSum;
            foreach (var dis in order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId != null)) {
                if (dis.DiscountSumByOrderItemId.ContainsKey(item.Id)) {
                    if (dis.Discount.DiscountType.Id != MindBoxPlugin.DiscountType.Id) {
                        list.Add(new RequestedPromotion {
                            type = "discount",
                            amount = dis.DiscountSumByOrderItemId[item.Id],
                            promotion = new Promotion {
                                name = dis.Discount.DiscountType.Name,
                                ids = new Ids {
                                    externalId = dis.Discount.DiscountType.Id.ToString()
                                }
                            }
                        });
                    }
                    alreadyDiscounted -= dis.DiscountSumByOrderItemId[item.Id];
                }
            }
            var orderDiscounts = order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId == null).ToList();
            foreach (var dis in orderDiscounts) {
                var share = dis.DiscountSum * item.Cost / order.FullSum / orderDiscounts.Count;
                if (dis.Discount.DiscountType.Id != MindBoxPlugin.DiscountType.Id) {
                    list.Add(new RequestedPromotion {
                        type = "discount",
                        amount = share,
                        promotion = new Promotion {
                            name = dis.Discount.DiscountType.Name,
                            ids = new Ids {
                                externalId = dis.Discount.DiscountType.Id.ToString()
                            }
                        }
                    });
                }
                // Same as in the product overload: the item's share of every order-wide discount.
                alreadyDiscounted -= share;
            }
            if (alreadyDiscounted != 0 && list.Count > 0) {
                list.LastOrDefault().amount += alreadyDiscounted;
            }
            return list;
        }

        /// <summary>
        /// Builds the product identifier dictionary Mindbox expects. It has one entry, whose key is
        /// the identifier name from the product_id setting. Its value is the product Guid as a
        /// string when send_product_id is set, otherwise the product Number.
        /// </summary>
        public static Dictionary<string, string> GetIds(IProduct product) {
            return new Dictionary<string, string> {
                {Properties.Settings.Default.product_id, Properties.Settings.Default.send_product_id ? product.Id.ToString() : product.Number}
            };
        }

        /// <summary>
        /// Same single-entry dictionary, with the given id used as it is.
        /// </summary>
        public static Dictionary<string, string> GetIds(string id) {
            return new Dictionary<string, string> {
                {Properties.Settings.Default.product_id, id}
            };
        }

        /// <summary>
        /// Builds the lines for a Mindbox return. It walks the items in the same order and numbers
        /// them the same way as GetLines, so line numbers and lineIds match the order sent at
        /// payment. Prices here come from the catalog product's Price, not the order item's price.
        /// Lines carry the return status and no promotions. Component lines again use the compound
        /// item's Amount as quantity.
        /// </summary>
        private static List<Line> GetReturnLines(IOrder order) {
            List<Line> items = new List<Line>();
            int line = 1;
            foreach (var orderitem in order.Items.Where(a => !a.Deleted)) {
                if (orderitem is IOrderProductItem) {
                    var productItem = orderitem as IOrderProductItem;
                    items.Add(new ReturnLine {
                        product = new Product {
                            ids = GetIds(productItem.Product)
                        },
                        lineId = productItem.Id.ToString(),
                        lineNumber = (line++).ToString(),
                        quantity = productItem.Amount,
                        basePricePerItem = productItem.Product.Price,
                        minPricePerItem = 0.0m,
                        status = "braratroReturn"
                    });
                    foreach (var mod in productItem.AssignedModifiers) {
                        items.Add(new ReturnLine {
                            product = new Product {
                                ids = GetIds(mod.Product)
                            },
                            lineId = mod.Id.ToString(),
                            lineNumber = (line++).ToString(),
                            quantity = mod.Amount,
                            basePricePerItem = mod.Product.Price,
                            minPricePerItem = 0.0m,
                            status = "braratroReturn"
                        });
                    }
                }

                if (orderitem is IOrderCompoundItem) {
                    var CompoundItem = orderitem as IOrderCompoundItem;

                    if (CompoundItem.PrimaryComponent != null) {
                        var com = CompoundItem.PrimaryComponent;
                        items.Add(new ReturnLine {
                            product = new Product {
                                ids = GetIds(com.Product)
                            },
                            lineId = com.Id.ToString(),
                            lineNumber = (line++).ToString(),
                            quantity = CompoundItem.Amount,
                            basePricePerItem = com.Product.Price,
                            minPricePerItem = 0.0m,
                            status = "braratroReturn"
                        });
                        foreach (var mod in com.Modifiers) {
                            items.Add(new ReturnLine {
                                product = new Product {
                                    ids = GetIds(mod.Product)
                                },
                                lineId = mod.Id.ToString(),
                                lineNumber = (line++).ToString(),
                                quantity = mod.Amount,
                                basePricePerItem = mod.Product.Price,
                                minPricePerItem = 0.0m,
                                status = "braratroReturn"
                            });
                        }
                    }
                    if (CompoundItem.SecondaryComponent != null) {
                        var com = CompoundItem.SecondaryComponent;
                        items.Add(new ReturnLine {
                            product = new Product {
                                ids = GetIds(com.Product)
                            },
                            lineId = com.Id.ToString(),
                            lineNumber = (line++).ToString(),
                            quantity = CompoundItem.Amount,
                            basePricePerItem = com.Product.Price,
                            minPricePerItem = 0.0m,
                            status = "braratroReturn"
                        });
                        foreach (var mod in com.Modifiers) {
                            items.Add(new ReturnLine {
                                product = new Product {
                                    ids = GetIds(mod.Product)
                                },
                                lineId = mod.Id.ToString(),
                                lineNumber = (line++).ToString(),
                                quantity = mod.Amount,
                                basePricePerItem = mod.Product.Price,
                                minPricePerItem = 0.0m,
                                status = "braratroReturn"
                            });
                        }
                    }
                    foreach (var mod in CompoundItem.CommonModifiers) {
                        items.Add(new ReturnLine {
                            product = new Product {
                                ids = GetIds(mod.Product)
                            },
                            lineId = mod.Id.ToString(),
                            lineNumber = (line++).ToString(),
                            quantity = mod.Amount,
                            basePricePerItem = mod.Product.Price,
                            minPricePerItem = 0.0m,
                            status = "braratroReturn"
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Registers the paid order with Mindbox. A record already in Payment, Confirmed or
        /// Cancelled returns without a call. Each attempt gets a new transaction Guid. totalPrice
        /// is the order's ResultSum minus the payment made with the plugin's discount type and
        /// minus the bonus amount; example: 1000 − 0 − 200 = 800. An authorized order moves the
        /// state to Payment and an anonymous one straight to Confirmed. A missing record, a
        /// PriceHasBeenChanged status or an error string raises PaymentActionFailedException, and
        /// the finally block always saves.
        /// </summary>
        public static void Payment(IOrder order, decimal? bonus = null) {
            try {
                var data = Storage.GetData(order.Id);
                if (data != null) {
                    if (data.state == State.Payment || data.state == State.Confirmed || data.state == State.Cancelled) {
                        return;
                    }
                    PluginContext.Log.Info("Payment for order " + order.Number + ", bonus: " + bonus);
                    data.transaction = Guid.NewGuid().ToString();
                    // The payment is looked up by the Id of the plugin's DiscountType and counts
                    // as zero when none is found. Its sum is taken off totalPrice.
                    decimal sum = order.Payments.FirstOrDefault(a => a.Type.Id == MindBoxPlugin.DiscountType?.Id)?.Sum ?? 0;

                    // An explicit bonus argument wins over the sum of the payment made with the
                    // plugin's bonus payment type.
                    decimal amount = bonus ?? (order.Payments.FirstOrDefault(a => a.Type.Id == MindBoxPlugin.BonusType?.Id)?.Sum ?? 0);
                    PrechequeRequest request = new PrechequeRequest();
                    if (data != null && data.customer != null) {
                        request.customer = new Customer {
                            ids = new Ids {
                                mindboxId = data.customer.ids.mindboxId
                            }
                        };
                    }
                    request.pointOfContact = MindBox.PointId;
                    request.order = new Order {
                        ids = new Ids { externalId = order.Id.ToString() },
                        customFields = new {
                            cashier = order.Waiter?.Name
                        },
                        lines = GetLines(order),
                        totalPrice = order.ResultSum - sum - amount
                    };
                    if (data != null && !string.IsNullOrEmpty(data.promocode)) {
                        request.order.coupons = new List<Coupon> { new Coupon {
                            ids = new Ids {
                                code = data.promocode
                            }
                        } };
                    }
                    // Only an authorized request spends bonus points, and it sends the amount
                    // without a balance type.
                    if (request.customer != null) {
                        request.order.bonusPoints = new List<BonusPoint> { new BonusPoint { amount = amount } };
                    }
                    PrechequeResponse response = null;
                    string error = null;
                    if (request.customer != null) {
                        // The customer block is built again so that mobilePhone is sent alongside
                        // mindboxId when the order is created.
                        request.customer = new Customer {
                            ids = new Ids {
                                mindboxId = data.customer.ids.mindboxId
                            },
                            mobilePhone = data.customer.mobilePhone
                        };
                        response = MindBox.CreateAuthorizedOrder(request, data.transaction, out error);
                        // The response is stored before it is checked, so a rejected answer is
                        // still saved by the finally block. Only the authorized branch keeps it.
                        data.response = response;
                        // processingStatus is read before the error string, so a null response
                        // throws here. The general catch then rethrows it as
                        // PaymentActionFailedException carrying the exception's message.
                        if (response.order.processingStatus == "PriceHasBeenChanged") {
                            throw new PaymentActionFailedException("Ошибка при оплате. Необходимо выполнить пересчет суммы. Выберите тип оплаты снова");
                        }
                        if (!string.IsNullOrEmpty(error)) {
                            throw new PaymentActionFailedException(error);
                        }

                        data.state = State.Payment;
                    } else {
                        response = MindBox.CreateAnonymousOrder(request, data.transaction, out error);
                        if (response.order.processingStatus == "PriceHasBeenChanged") {
                            throw new PaymentActionFailedException("Ошибка при оплате. Необходимо выполнить пересчет суммы. Выберите тип оплаты снова");
                        }
                        if (!string.IsNullOrEmpty(error)) {
                            throw new PaymentActionFailedException(error);
                        }

                        data.state = State.Confirmed;
                    }
                } else {
                    throw new PaymentActionFailedException("Не привязан клиент");
                }
            } catch (PaymentActionFailedException ex) {
                PluginContext.Log.Error(ex.ToString());
                throw;
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            } finally {
                Storage.Save(order.Id);
            }

        }
        /// <summary>
        /// Handles delivery orders paid partly with the payment type named by the payment_type
        /// setting. It removes those payment items, finds the Mindbox customer by the delivery
        /// phone, links the customer, and turns the removed sum into a bonus withdrawal for a new
        /// precheque. Each matching payment overwrites bonus, so with payments of 100 and 50 the
        /// withdrawal is the last one seen, 50. Every exception is logged and never rethrown.
        /// </summary>
        internal static void HandleDelivery(IOrder order, IOperationService operations, IViewManager vm) {
            if (order is IDeliveryOrder) {
                var deliveryOrder = order as IDeliveryOrder;
                if (deliveryOrder.Payments.Any(a => a.Type.Name == Properties.Settings.Default.payment_type)) {
                    PluginContext.Log.Info("Match success");
                    try {
                        decimal bonus = 0;
                        foreach (var payment in deliveryOrder.Payments) {
                            if (payment.Type.Name == Properties.Settings.Default.payment_type) {
                                bonus = payment.Sum;
                                try {
                                    PluginContext.Log.Info("DeletePaymentItem " + payment.Type.Name);
                                    // Both kinds of deletion are tried for each matching payment.
                                    // An EntityAlreadyInUseException here skips the second attempt
                                    // for that payment. Other exceptions are logged and the second
                                    // attempt still runs. bonus has already been set either way.
                                    operations.DeletePaymentItem(payment, PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id), PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                                } catch (EntityAlreadyInUseException) { continue; } catch (Exception ex) {
                                    PluginContext.Log.Error(ex.ToString());
                                }
                                try {
                                    PluginContext.Log.Info("DeleteExternalPaymentItem " + payment.Type.Name);
                                    operations.DeleteExternalPaymentItem(payment, PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id), PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                                } catch (EntityAlreadyInUseException) { } catch (Exception ex) {
                                    PluginContext.Log.Error(ex.ToString());
                                }
                            }
                        }
                        string error = null;
                        // The phone is sent only with a leading plus removed; it is not run
                        // through PhoneValidator as FindClient does.
                        var customer_result = MindBox.CheckCustomer(deliveryOrder.Phone.TrimStart('+'), out error);
                        if (!CheckError(vm, error)) return;
                        // A customer Mindbox does not know ends the handling without storing
                        // anything. The payment items removed above stay removed.
                        if (!CheckError(vm, customer_result) || customer_result.customer.processingStatus == "NotFound") {
                            return;
                        }
                        // Passing operations makes the record also find or create the POS client
                        // and attach it to the order, and the customer is stored as authorized.
                        AddOrReplaceStorageData(customer_result.customer, customer_result.balances, deliveryOrder.Id, true, operations);
                        var data = Storage.GetData(deliveryOrder.Id);
                        data.withdraw = bonus > 0;
                        data.withdrawamount = bonus;
                        // The order is fetched again so the precheque sees the payments deleted
                        // above. Promo-code errors are not shown, because no cashier is on hand
                        // here.
                        data.response = UpdatePrecheque(data, PluginContext.Operations.GetOrderById(deliveryOrder.Id), false);
                        Storage.Save(deliveryOrder.Id);
                        PluginContext.Log.Info("Success");
                    } catch (Exception ex) {
                        PluginContext.Log.Error(ex.ToString());
                    }
                } else {
                    PluginContext.Log.Info("Math failed");
                }
            }
        }

        /// <summary>
        /// Returns true unless Mindbox says the customer's phone is unconfirmed. In that case a
        /// code is sent and the result of ConfirmPhone is returned. A null isMobilePhoneConfirmed
        /// counts as confirmed, because only an explicit false triggers the check.
        /// </summary>
        internal static bool CheckSms(CustomerResponse customer_result, IViewManager vm) {
            if (customer_result != null && customer_result.customer?.isMobilePhoneConfirmed == false) {
                return ConfirmPhone(vm, customer_result?.customer?.mobilePhone, true);
            }
            return true;
        }

        /// <summary>
        /// Sends a stored customer's order to Mindbox's offline call. error is null and nothing is
        /// sent when no customer is stored or the order can no longer be found. data must not be
        /// null. totalPrice comes from the last stored precheque response and falls back to the
        /// order's ResultSum.
        /// </summary>
        internal static void Offline(StorageData data, out string error) {
            error = null;
            if (data.customer == null) {
                return;
            }
            PrechequeRequest request = new PrechequeRequest();
            var order = PluginContext.Operations.TryGetOrderById(data.orderId);
            if (order == null) {
                error = null;
                return;
            }
            request.customer = data.customer;
            request.order = new Order {
                ids = new Ids { externalId = order.Id.ToString() },
                lines = GetLines(order),
                totalPrice = data.response?.order?.totalPrice ?? order.ResultSum
            };
            MindBox.Offline(request, out error);
        }

        /// <summary>
        /// Looks up the order by Id and passes it to the IOrder overload; GetOrderById is expected
        /// to find it.
        /// </summary>
        internal static void ReturnPayment(Guid orderId) {
            PluginContext.Log.Info("Return payment " + orderId);
            ReturnPayment(PluginContext.Operations.GetOrderById(orderId));
        }

        /// <summary>
        /// Sends Mindbox a return of the whole order using GetReturnLines. A record that is already
        /// Cancelled returns at once. The state is set to Cancelled before the call, so it reads
        /// Cancelled even if Mindbox reports an error. Exceptions surface as
        /// PaymentActionFailedException, and the finally block saves the record.
        /// </summary>
        internal static void ReturnPayment(IOrder order) {
            try {
                PluginContext.Log.Info("Return payment for order " + order.Id + "(" + order.Number + ")");
                var data = Storage.GetData(order.Id);
                if (data != null) {
                    if (data.state == State.Cancelled) return;
                    data.state = State.Cancelled;
                    // The return request holds only the order's externalId and its lines, with no
                    // customer and no point of contact.
                    PrechequeRequest request = new PrechequeRequest
                    {
                        order = new Order { ids = new Ids { externalId = order.Id.ToString() }, lines = GetReturnLines(order) }
                    };
                    MindBox.Return(request, out string error);
                    if (!string.IsNullOrEmpty(error)) {
                        throw new PaymentActionFailedException(error);
                    }
                } else {
                    throw new PaymentActionFailedException("Не привязан клиент");
                }
            } catch (PaymentActionFailedException ex) {
                PluginContext.Log.Error(ex.ToString());
                throw;
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            } finally {
                Storage.Save(order.Id);
            }
        }

        /// <summary>
        /// Refreshes the stored precheque and, when a customer is linked, shows the customer window
        /// modally on the UI thread, then applies the cashier's choice. WriteOff stores the
        /// requested bonus amount and prices it again. Clear removes the stored record, the POS
        /// client link and the plugin's discount. Cancel, Accrue and any other action change
        /// nothing. The record is saved at the end whatever was chosen.
        /// </summary>
        public static void ShowMemberInfo(Guid orderId, IViewManager vm, IOperationService operations) {
            var data = Storage.GetData(orderId);
            if (data == null) {
                return;
            }
            data.response = UpdatePrecheque(data, PluginContext.Operations.GetOrderById(orderId));

            if (data?.customer?.ids != null) {
                Application.Current.Dispatcher.Invoke(() => {
                    UserWindow userWindow = new UserWindow(data, PluginContext.Operations.GetOrderById(orderId), vm);
                    userWindow.ShowDialog();
                    switch (userWindow.Actions) {
                        case Actions.WriteOff:
                            data.withdraw = true;
                            data.withdrawamount = userWindow.WriteOff;
                            // Example: the cashier asks for 500 points and Mindbox reports it will
                            // spend 320 for this order. withdrawamount becomes 320 and a second
                            // precheque is requested with 320.
                            data.response = UpdatePrecheque(data, PluginContext.Operations.GetOrderById(orderId));
                            // When the platform allows less than was asked for, the request is cut
                            // down to what it allows and asked again, so the stored amount matches
                            // what will be spent. Without a response or an entry for the configured
                            // balance the amount asked for stays.
                            if (data.response?.order?.bonusPointsInfoPerBalanceType?.FirstOrDefault(x => x.balanceType?.ids.systemName == Properties.Settings.Default.balance_name) is BonusPointsInfo info && data.withdrawamount != info.spentAmountForCurrentOrder) {
                                data.withdrawamount = info.spentAmountForCurrentOrder;
                                PluginContext.Log.Info($"Withraw amount {data.withdrawamount}!= data.response.order.totalBonusPointsInfo.spentAmountForCurrentOrder {info.spentAmountForCurrentOrder}");
                                data.response = UpdatePrecheque(data, PluginContext.Operations.GetOrderById(orderId));
                            }
                            break;
                        case Actions.Clear:
                            PluginContext.Log.Info("Remove data");
                            // The stored record is removed first; the captured data object stays
                            // in use below for its client Guid.
                            Storage.RemoveData(orderId);
                            var order = PluginContext.Operations.GetOrderById(orderId);
                            // data.client is set by AddOrReplaceStorageData only when a POS client
                            // was found or created. Guid.Empty means no client was attached, so
                            // there is nothing to remove.
                            if (data.client != Guid.Empty) {
                                PluginContext.Log.Info("Remove client");
                                operations.RemoveOrderClient(PluginContext.Operations.GetOrderById(orderId), PluginContext.Operations.GetClientById(data.client), PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                                PluginContext.Log.Info("Remove client success");
                            }
                            // ClearDiscount fetches the order again itself, so removing the client
                            // first does not leave it working on an old order object.
                            ClearDiscount(operations, order);
                            break;
                        case Actions.Cancel:
                        case Actions.Accrue:
                        default:
                            break;
                    }
                });
            }
            Storage.Save(orderId);
        }

        /// <summary>
        /// Shows the customer window for a lookup result alone, with no order or stored record
        /// involved.
        /// </summary>
        public static void ShowMemberInfo(CustomerResponse response, IViewManager vm) {
            Application.Current.Dispatcher.Invoke(() => {
                UserWindow userWindow = new UserWindow(response, vm);
                userWindow.ShowDialog();
            });
        }

        /// <summary>
        /// Finds a Mindbox customer and links it to the order; returns true only when a customer
        /// was stored. Without a card argument the cashier is asked for a phone or card number, and
        /// the dialog returns both in a tuple. A customer that is not found can be registered when
        /// a phone is known. A found customer produces a notification, an SMS check, and a record
        /// stored as authorized when a card was used. Any exception is logged and gives false.
        /// </summary>
        public static bool FindClient(Guid orderId, IViewManager vm, IOperationService operations, string card = null) {
            try {
                PluginContext.Log.Info("FindClient '" + card + "'");
                CustomerResponse client_result = null;
                string error = null;
                string phone = null;
                PluginContext.Log.Info("Find client");
                if (string.IsNullOrEmpty(card)) {

                    var res = Dialog.ShowPhoneDialog(vm, "Поиск клиента", "Введите номер телефона или номер карты", Properties.Settings.Default.disable_manual_input);
                    phone = res.Item1;
                    card = res.Item2;
                }
                PluginContext.Log.Info("Phone is " + phone + ", card is " + card);
                if (string.IsNullOrEmpty(phone) && string.IsNullOrEmpty(card)) {
                    Dialog.ShowOkPopup(vm, "Поиск клиента", "Клиент не найден");
                    return false;
                }

                // phone is non-null here, so card becomes phone. phone is not cleared, so for an
                // input like "12345" both lookups below run. The card lookup runs second, and its
                // result and error replace the phone lookup's.
                if (phone != null && !PhoneValidator.IsPhoneNumber(phone)) {
                    card = phone ?? card;
                }
                // A card value that validates as a phone number is moved to phone, so a number
                // scanned or passed as a card is looked up by phone.
                if (card != null && PhoneValidator.IsPhoneNumber(card)) {
                    phone = card;
                    card = null;
                }

                if (!string.IsNullOrEmpty(phone)) {
                    client_result = MindBox.CheckCustomer(PhoneValidator.FormatPhoneNumber(phone), out error);
                }
                if (!string.IsNullOrEmpty(card)) {
                    client_result = MindBox.CheckCustomerCard(card, out error);
                }
                // The transport error string is checked before the response, so a failed call
                // stops here with one error dialog.
                if (!CheckError(vm, error)) return false;
                if (!CheckError(vm, client_result) || client_result.customer.processingStatus == "NotFound") {
                    if (phone != null) {
                        if (Dialog.ShowYesNoPopup(vm, "Не удалось найти клиента", "Зарегистрировать?")) {
                            // After registration the new customer is fetched again and stored as
                            // not authorized, with no SMS check.
                            if (MindBoxPlugin.RegisterCustomer(phone, vm)) {
                                client_result = MindBox.CheckCustomer(PhoneValidator.FormatPhoneNumber(phone), out error);
                                AddOrReplaceStorageData(client_result.customer, client_result.balances, orderId, false, operations);
                                return true;
                            }
                        }
                    }
                    return false;
                }
                // The balance shown is the total for the balance named by balance_name; it is
                // empty when no such balance is returned.
                PluginContext.Operations.AddNotificationMessage(client_result.customer.lastName + " " + client_result.customer.firstName + ". Баланс: " + client_result.balances.FirstOrDefault(a => a.systemName == Properties.Settings.Default.balance_name)?.total, "Mindbox", TimeSpan.FromSeconds(5));
                if(!CheckSms(client_result, vm)) {
                    return false;
                }
                // Only a card lookup marks the customer as authorized.
                AddOrReplaceStorageData(client_result.customer, client_result.balances, orderId, !string.IsNullOrWhiteSpace(card), operations);
                return true;
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Attaches a Mindbox customer to the order in both systems. When operations is given and
        /// the customer has a phone, the POS client with that phone is found or created and added
        /// to the order. client_id stays Guid.Empty when that is skipped or fails, and failures are
        /// only logged. Then the stored record is created, or its customer, balances, authorized
        /// flag and client are replaced; other fields such as state, promo code and withdrawal are
        /// kept. The record is always saved.
        /// </summary>
        public static void AddOrReplaceStorageData(Customer customer, List<Balance> balances, Guid orderId, bool authorized, IOperationService operations) {
            var client_id = Guid.Empty;
            if (operations != null) {
                if (!string.IsNullOrEmpty(customer?.mobilePhone)) {
                    try {
                        PluginContext.Log.Info("AddClient " + customer.mobilePhone);
                        var cl = PluginContext.Operations.TryGetClientByPhone(customer.mobilePhone, PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                        if (cl == null) {
                            // The client name is built as last, first and middle name, then
                            // trimmed. When all three are empty, a fixed default name is used.
                            string name = (customer.lastName + " " + customer.firstName + " " + customer.middleName).Trim();
                            if (string.IsNullOrWhiteSpace(name))
                                name = "Гость";
                            // A new client gets a new Guid, the customer's phone as its main
                            // phone, and the current time; the call is authenticated with the
                            // default_pin setting.
                            cl = PluginContext.Operations.CreateClient(Guid.NewGuid(), name, new List<PhoneDto>() { new PhoneDto { IsMain = true, PhoneValue = customer.mobilePhone } }, null, DateTime.Now, PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                        }
                        
                        client_id = cl.Id;
                        operations.AddClientToOrder(PluginContext.Operations.GetOrderById(orderId), cl, PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
                    } catch (Exception ex) {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
            if (Storage.GetData(orderId) == null) {
                Storage.AddData(new StorageData {
                    customer = customer,
                    balances = balances,
                    orderId = orderId,
                    authorized = authorized,
                    client = client_id
                });
            } else {
                // On replace, client is overwritten even with Guid.Empty. A failed client step
                // therefore forgets a client linked earlier, and the Clear action in
                // ShowMemberInfo will then skip removing it.
                Storage.GetData(orderId).customer = customer;
                Storage.GetData(orderId).balances = balances;
                Storage.GetData(orderId).authorized = authorized;
                Storage.GetData(orderId).client = client_id;
            }
            Storage.Save(orderId);
        }

        /// <summary>
        /// Runs the SMS confirmation dialog loop and returns true only after Mindbox accepts a
        /// code. With send set, a code is sent before the first prompt. Cancelling the prompt
        /// returns null, which offers a resend: yes resends and prompts again, no gives false. A
        /// rejected code or a failed call shows its error dialog, then offers another try. A failed
        /// resend returns false.
        /// </summary>
        internal static bool ConfirmPhone(IViewManager vm, string phone, bool send = false) {
            string error;
            bool repeat = false;
            if (send) {
                var response = MindBox.ResendMobilePhoneConfirmationCode(phone, out error);
                if (!CheckError(vm, error)) return false;
                if (!CheckError(vm, response)) return false;
            }
            do {
                // repeat is cleared at the start of each pass, so the loop ends after a pass that
                // set nothing, which is a successful confirmation.
                repeat = false;
                string code = Dialog.ShowNumberDialog(vm, "Код подтверждения", "Для переотправки нажмите отмена");
                if (code == null) {
                    if (Dialog.ShowYesNoPopup(vm, "Mindbox", "Отправить код подтверждения повторно?")) {
                        var response = MindBox.ResendMobilePhoneConfirmationCode(phone, out error);
                        if (!CheckError(vm, error)) return false;
                        if (!CheckError(vm, response)) return false;
                        repeat = true;
                    } else {
                        return false;
                    }
                } else {
                    var response = MindBox.ConfirmPhone(phone, code, out error);
                    if (!CheckError(vm, error) || !CheckError(vm, response)) {
                        if (Dialog.ShowYesNoPopup(vm, "Mindbox", "Неверный код подтверждения или ошибка при проверке. Повторить ввод?")) {
                            repeat = true;
                        } else {
                            return false;
                        }
                    }
                }
            } while (repeat);
            return true;
        }

        /// <summary>
        /// Prices the order in Mindbox and writes the result into the order. The Mindbox discount
        /// becomes the plugin's selective flexible discount, and the stored withdrawal becomes the
        /// bonus payment item. A non-null view manager turns on promo-code error dialogs and shows
        /// the first placeholder message from the response. A new record with no customer and state
        /// New is stored only when none exists. Exceptions are logged and not rethrown.
        /// </summary>
        public static void SetPaymentTypes(IOperationService operations, IDiscountType discountType, IPaymentType bonusType, Guid orderId, IViewManager vm = null) {
            try {
                PluginContext.Log.Info("SetPaymentTypes " + orderId);
                var data = Storage.GetData(orderId);
                PluginContext.Log.Info(data == null ? "Data is null" : JsonConvert.SerializeObject(data));
                var order = operations.GetOrderById(orderId);
                var response = UpdatePrecheque(data, order, vm != null);
                if (vm != null) {
                    if (response?.order != null && response.order.placeholders != null) {
                        var ph = response.order.placeholders.FirstOrDefault();
                        if (ph != null && ph.content?.FirstOrDefault()?.message != null) {
                            vm.ShowOkPopup("Mindbox", ph.content?.FirstOrDefault()?.message);
                        }
                    }
                }
                // The discount is the sum, over all lines, of applied promotions whose promotion
                // type is "mindbox" and whose type is "discount". Example: 30 on one line plus 20
                // on another gives 50. A null response gives 0.
                decimal discount = response?.order?.lines.Sum(x => x.appliedPromotions?.Where(y => y.promotion.type == "mindbox" && y.type == "discount")?.Sum(a => a.amount) ?? 0) ?? 0;
                decimal withdraw = data?.withdraw == true ? data.withdrawamount : 0;
                // With a zero discount SetDiscount still runs. It then removes the plugin's
                // existing discount and adds none, unless that discount is first and already 0 or
                // the order is at the bill stage.
                if (discount >= 0) {
                    // Each line's lineId was produced from a POS Guid in GetLines, so it is parsed
                    // back to pair that Guid with the line's own Mindbox discount for the
                    // selective discount.
                    SetType(discountType, order.Id, discount, discount, discount, operations, response?.order?.lines?.Select(x => (Guid.Parse(x.lineId), x.appliedPromotions?.Where(y => y.promotion.type == "mindbox" && y.type == "discount")?.Sum(a => a.amount) ?? 0))?.ToList());
                }
                // A zero withdrawal makes SetType delete an existing bonus payment item, or do
                // nothing when there is none.
                if (withdraw >= 0) {
                    SetType(bonusType, order.Id, withdraw, withdraw, withdraw, operations);
                }

                if (data == null) {
                    Storage.AddData(new StorageData {
                        customer = null,
                        orderId = orderId,
                        response = response,
                        state = State.New
                    });
                }
                // ReferenceLoopHandling.Ignore lets the serializer skip circular references in the
                // payment objects instead of throwing while logging.
                PluginContext.Log.Info(JsonConvert.SerializeObject(PluginContext.Operations.GetOrderById(orderId).Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Passes the sum and per-item amounts to SetDiscount, together with the order fetched
        /// again by Id.
        /// </summary>
        private static void SetType(IDiscountType discountType, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, List<(Guid, decimal)> itemsIdWithSum) {
            SetDiscount(sum, PluginContext.Operations.GetOrderById(orderId), operations, itemsIdWithSum);
        }
        /// <summary>
        /// Puts the plugin's discount on the order. It returns at once when the first applied
        /// discount is already the plugin's with the same sum, or when the order is at the bill
        /// stage. Otherwise it removes the plugin's discount and, for a positive sum, adds a
        /// flexible sum discount limited to the items with a positive amount. Only the first
        /// applied discount is compared, so a matching plugin discount further down the list is
        /// removed and added again. An EntityUsingException is logged and ends the call.
        /// </summary>
        public static void SetDiscount(decimal discount_sum, IOrder order, IOperationService os, List<(Guid, decimal)> itemsIdWithSum) {
            PluginContext.Log.Info("Discounts: " + JsonConvert.SerializeObject(order.AppliedDiscounts, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            var existDiscount = order.AppliedDiscounts.FirstOrDefault();
            if (existDiscount != null && existDiscount.Discount.DiscountType.Id == MindBoxPlugin.DiscountType.Id && existDiscount.DiscountSum == discount_sum) {
                PluginContext.Log.Info("Скидка уже присутствует");
                return;
            }
            if(order.Status == OrderStatus.Bill) {
                return;
            }
            ClearDiscount(os, order);
            PluginContext.Log.Info("SetDiscount sum: " + discount_sum);
            PluginContext.Log.Info("DiscountType: " + MindBoxPlugin.DiscountType?.Name);
            try {
                if (discount_sum > 0) {
                    // The order is fetched again before each operation, because ClearDiscount and
                    // the add have just changed it.
                    os.AddFlexibleSumDiscount(discount_sum, MindBoxPlugin.DiscountType, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin(Properties.Settings.Default.default_pin));
                    // Items whose Mindbox amount is zero are left out of the selective discount.
                    os.ChangeSelectiveDiscount((from id in itemsIdWithSum where id.Item2 > 0 select id).ToList(), PluginContext.Operations.GetOrderById(order.Id), MindBoxPlugin.DiscountType, os.AuthenticateByPin(Properties.Settings.Default.default_pin));
                }


            } catch (EntityUsingException ex) {
                PluginContext.Log.Error(ex.Message);
                return;
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
            }

        }

        /// <summary>
        /// Removes the plugin's discount from an order that is not at the bill stage or closed,
        /// fetching the order again first. The applied discounts are searched first and the order's
        /// Discounts list second. At most one matching entry is removed per call. Exceptions are
        /// logged and not rethrown.
        /// </summary>
        internal static void ClearDiscount(IOperationService os, IOrder order) {
            try {
                order = PluginContext.Operations.GetOrderById(order.Id);
                if (order.Status == OrderStatus.Bill || order.Status == OrderStatus.Closed) {
                    return;
                }
                PluginContext.Log.Info("ClearDiscount");
                if (order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == MindBoxPlugin.DiscountType.Id)?.Discount != null) {
                    os.DeleteDiscount(order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == MindBoxPlugin.DiscountType.Id)?.Discount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin(Properties.Settings.Default.default_pin));
                } else if (order.Discounts.FirstOrDefault(a => a.DiscountType.Id == MindBoxPlugin.DiscountType.Id) != null) {
                    os.DeleteDiscount(order.Discounts.FirstOrDefault(a => a.DiscountType.Id == MindBoxPlugin.DiscountType.Id), PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin(Properties.Settings.Default.default_pin));
                }
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
            }

        }

        /// <summary>
        /// Returns true for a null or empty error string. Otherwise it shows the error in an OK
        /// popup and returns false.
        /// </summary>
        public static bool CheckError(IViewManager vm, string error) {
            if (!string.IsNullOrEmpty(error)) {
                Dialog.ShowOkPopup(vm, "Ошибка", error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false with a popup when the status is not "Success", when an SMS confirmation
        /// reports an incorrect code, or when a customer response reports NotFound. The status
        /// shown in the later two popups is the response's overall status.
        /// </summary>
        public static bool CheckError(IViewManager vm, BaseResponse response) {
            if (response.status != "Success") {
                Dialog.ShowOkPopup(vm, "Ошибка", response.status);
                return false;
            }
            if (response is SmsConfirmResponse) {
                if ((response as SmsConfirmResponse).smsConfirmation?.processingStatus == "IncorrectConfirmationCode") {
                    Dialog.ShowOkPopup(vm, "Неверный код", response.status);
                    return false;
                }
            }
            if (response is CustomerResponse) {
                if ((response as CustomerResponse).customer?.processingStatus == "NotFound") {
                    Dialog.ShowOkPopup(vm, "Не найден клиент", response.status);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets the sum of the order's payment item of the given type in one edit session. A found
        /// item is deleted when sum is 0 and changed to sum with the given min and max otherwise.
        /// When no item exists and sum is non-zero, one is added and then given its min and max.
        /// When no item exists and sum is 0, no session is submitted. Changes are submitted with
        /// the default_pin authentication.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations) {
            var order = PluginContext.Operations.GetOrderById(orderId);
            IEditSession session = operations.CreateEditSession();
            var pay = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (pay != null) {
                if (sum == 0) {
                    PluginContext.Log.InfoFormat("Delete type {0}", pay.Type.Name);
                    session.DeletePaymentItem(pay, order);
                } else {
                    PluginContext.Log.InfoFormat("Change type {0}", pay.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, pay, order);
                }
                operations.SubmitChanges(session, operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
            } else if (sum != 0) {
                PluginContext.Log.InfoFormat("add type {0}", type.Name);
                var item = session.AddPaymentItem(sum, null, type, order, null, null);
                session.ChangePaymentItemSum(sum, min, max, item, order);
                operations.SubmitChanges(session, operations.AuthenticateByPin(Properties.Settings.Default.default_pin));
            }
        }
        /// <summary>
        /// Turns a Mindbox coupon status into a message for the cashier. An unknown or null status
        /// gives the default unknown-error text.
        /// </summary>
        public static String GetError(string status) {
            switch (status) {
                case "NotFound":
                    return "Промокод не найден";
                case "NotIssued":
                    return "Промокод не выдан";
                case "Used":
                    return "Промокод уже использован";
                case "YetNotActive":
                    return "Срок действия промокода ещё не наступи";
                case "AlreadyNotActive":
                    return "Срок действия промокода истёк";
                case "Blocked":
                    return "Промокод заблокирован";
                case "CanNotBeUsedForCurrentOrder":
                    return "Промокод не подходит для этого заказ";
                case "Unavailable":
                    return "Использование промокодов временно недоступно";
                default:
                    return "Неизвестная ошибка";
            }
        }
    }
}
