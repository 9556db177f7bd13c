/*
 * Builds loyalty requests from Front API orders through the MindBox class and writes the results
 * back onto the order. UpdatePrecheque turns the order's undeleted items into numbered lines
 * through GetLines and asks for a price calculation. It uses the authorized call when the stored
 * data holds a customer and the anonymous call otherwise. SetPaymentTypes turns the discounts and
 * withdrawn bonus in that response into a flexible discount and a payment item. Payment, Rollback
 * and ReturnPayment send the order, a status change or return lines, and move the per-order
 * StorageData state. FindClient, HandleDelivery and AddOrReplaceStorageData look up a customer,
 * attach a Front client and store both. State is shared through Storage, keyed by order id and
 * saved after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Olap;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Orders.Fields;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.MindBoxPlugin.Helpers;
using Resto.Front.Api.MindBoxPlugin.Logger;
using Resto.Front.Api.MindBoxPlugin.Properties;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.MindBoxPlugin
{
    /// <summary>
    /// Static class whose only field is the logger; all per-order state lives in Storage. Each flow
    /// therefore reads StorageData by order id, changes it in place and calls Storage.Save.
    /// </summary>
    public static class Helper
    {
        private static readonly PluginLogger _logger = new PluginLogger("Helper");
        /// <summary>
        /// Returns the calculated response, or null when the order has no undeleted items or when
        /// any exception occurs (the exception is logged). Callers store the result in
        /// StorageData.response, so a null result replaces the previous calculation. With
        /// show_promocode_error set, an unusable coupon is reported and the request is sent a
        /// second time without it.
        /// </summary>
        public static PrechequeResponse UpdatePrecheque(StorageData data, IOrder order, bool show_promocode_error = false)
        {
            try
            {
                _logger.InfoOrder($"UpdatePrecheque, customer: {data?.customer?.ids?.mindboxId}", order, nameof(UpdatePrecheque));

                // The first test covers an empty order and the second an order whose items are all
                // deleted. For example, three deleted items give a count of 0, so no request is
                // sent and null is returned.
                if (order.Items.Count == 0 || order.Items.Where(a => !a.Deleted).Count() == 0)
                {
                    _logger.InfoOrder($"{nameof(UpdatePrecheque)}. Order items are deleted. Order is empty. Skip update", order, nameof(UpdatePrecheque));
                    return null;
                }

                // The customer is sent only when both data and data.customer exist, and only its
                // mindboxId is copied. If data.customer.ids is null, the dereference throws, and
                // the catch below turns that into a null result.
                var request = new PrechequeRequest
                {
                    customer = data != null && data.customer != null ? new Customer { ids = new Ids { mindboxId = data.customer.ids.mindboxId } } : null,
                    pointOfContact = MindBox.PointId
                };

                // This calculation request carries no order externalId, unlike the one built in
                // Payment. Its lines come from GetLines and are numbered from 1 in item order.
                request.order = new Order
                {
                    customFields = new { waiter = order.Waiter?.Name },
                    lines = GetLines(order)
                };

                // Bonus withdrawal is requested only when the stored withdraw flag is true. The
                // amount is withdrawamount, tied to the balance type named by the balance_name
                // setting.
                if (data?.withdraw == true)
                {
                    request.order.bonusPoints = new List<BonusPoint>()
                        {
                            new BonusPoint()
                            {
                                amount = data.withdrawamount,
                                balanceType = new BalanceType()
                                {
                                    ids = new Ids(){ systemName = Settings.Default.balance_name }
                                }
                            }
                        };
                }


                // At most one coupon is sent, built from the stored promocode. Null or empty
                // promocodes add nothing.
                if (data != null && !string.IsNullOrEmpty(data.promocode))
                {
                    request.order.coupons = new List<Coupon>()
                    {
                        new Coupon()
                        {
                            ids = new Ids()
                            {
                                code = data.promocode
                            }
                        }
                    };
                }

                PrechequeResponse response = null;
                string error = null;

                //Если в запросе нет телефона клиента, то отправляем запрос для анонимного заказа, чтобы начислить только промокоды
                if (request.customer != null)
                {
                    // The authorized call is used whenever a customer is present. The out error is
                    // not inspected here, so a failed call shows up only as the response value.
                    response = MindBox.AuthorizedPreorder(request, out error);
                }
                else
                {
                    response = MindBox.AnonymousPreorder(request, out error);
                }

                // Если введен промокод, и он невалидный, то удаляем его и реджектим чек еще раз
                if (show_promocode_error)
                {
                    // The check looks at the first coupon of the response only. If the response is
                    // null, the null-conditional chain yields null, which is not "CanBeUsed". So a
                    // failed request with a promocode also shows the error dialog, and
                    // GetError(null) gives its default message.
                    if (!string.IsNullOrEmpty(data?.promocode) && response?.order.couponsInfo?.FirstOrDefault()?.coupon?.status != "CanBeUsed")
                    {
                        // Blocks this thread until the operator closes the modal window.
                        ShowPromocodeError(response);
                        // Clearing promocode changes the caller's StorageData, so later requests
                        // built from it carry no coupon; the repeat below drops it as well.
                        data.promocode = null;
                        request.order.coupons = null;
                        // The retry uses the same endpoint as the first call, chosen by whether
                        // request.customer is set. Its response replaces the rejected one.
                        if (request.customer != null)
                        {
                            response = MindBox.AuthorizedPreorder(request, out error);
                        }
                        else
                        {
                            response = MindBox.AnonymousPreorder(request, out error);
                        }
                    }
                }

                return response;
            }
            catch (Exception e)
            {
                // Any failure, including one from building lines, is swallowed here and the method
                // returns null. For example, SetPaymentTypes then computes a null discount and
                // skips SetDiscount.
                _logger.ErrorOrder("Error on update precheque", order, e, nameof(UpdatePrecheque));
            }
            return null;
        }

        /// <summary>
        /// Invoke runs the dialog on the WPF dispatcher thread and waits for it. The message is
        /// GetError applied to the first coupon's status, and a null response leads to the default
        /// text.
        /// </summary>
        private static void ShowPromocodeError(PrechequeResponse response)
        {
            Application.Current.Dispatcher.Invoke(() => {
                new OkWindow("Ошибка", GetError(response?.order?.couponsInfo?.FirstOrDefault()?.coupon?.status)).ShowDialog();
            });
        }

        /// <summary>
        /// Moves the stored state back to New and sends a status change marking the order's lines
        /// "braratroReturn". It does nothing when the state is already New, and throws when no data
        /// is stored. Every failure reaches the caller as PaymentActionFailedException.
        /// </summary>
        internal static void Rollback(Guid orderId)
        {
            try
            {
                var data = Storage.GetData(orderId);
                if (data != null)
                {
                    if (data.state == State.New)
                    {
                        // An early return still passes through the finally block, so Storage.Save
                        // runs here as well.
                        return;
                    }
                    // The state changes before the remote call. If the call reports an error, the
                    // finally block still saves State.New.
                    data.state = State.New;
                    string error;
                    MindBox.ChangeState(new ChangeStatusRequest { 
                        order = new Order
                        {
                            ids = new Ids
                            {
                                externalId = orderId.ToString()
                            }
                        },
                        orderLinesStatus = "braratroReturn"
                    }, out error);
                    // The error arrives through the out parameter, not as an exception. A
                    // non-empty value is turned into a PaymentActionFailedException carrying that
                    // text.
                    if (!String.IsNullOrEmpty(error))
                    {
                        throw new PaymentActionFailedException(error);
                    }
                }
                else
                {
                    throw new PaymentActionFailedException("Не привязан клиент");
                }
            }
            catch (PaymentActionFailedException pae)
            {
                _logger.ErrorOrder("Payment action failed on rollback", orderId, pae, nameof(Rollback));
                // A bare throw keeps the original exception and stack, so callers see the same
                // message that was logged.
                throw;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on rollback", orderId, e, nameof(Rollback));
                // Any other exception is wrapped so that callers only need to handle
                // PaymentActionFailedException. Only the message is kept.
                throw new PaymentActionFailedException(e.Message);
            }
            finally
            {
                // Runs on every path: success, early return and failure.
                Storage.Save(orderId);
            }

        }

        /// <summary>
        /// index is passed by ref and post-incremented, so every helper adds lines to one running
        /// sequence for the whole order. Every line is sent with status "braratroPaid" and a minimum
        /// price of 0.
        /// </summary>
        private static void AddLine(List<Line> lines, ref int index, Dictionary<string, string> productIds, string lineId, decimal quantity, decimal basePricePerItem, string type, List<RequestedPromotion> requestedPromotions)
        {
            // For example, index 1 gives lineNumber "1" and leaves index at 2 for the next helper
            // call. The line is typed as OrderLine but stored in a List<Line>.
            lines.Add(new OrderLine
            {
                product = new Product
                {
                    ids = productIds
                },
                lineId = lineId,
                lineNumber = (index++).ToString(),
                quantity = quantity,
                basePricePerItem = basePricePerItem,
                minPricePerItem = 0 /*from mindbox*/,
                type = type,
                status = new Status()
                {
                    ids = new Ids() { externalId = "braratroPaid" }
                },
                requestedPromotions = requestedPromotions
            });
        }

        // Добавляет строку продукта под уникальным идентификатором из плагина
        private static void AddProductLine(List<Line> lines, ref int index, IOrderProductItem item, IOrder order, decimal amount, decimal basePriceItem)
        {
            // The line id is the order item's Guid. GetLinesForPurchase and SetPaymentTypes use it
            // to match response lines back to order items. The type string is the interface name,
            // and discounts already on the item become requested promotions.
            AddLine(lines, ref index, GetIds(item.Product), item.Id.ToString(), amount, basePriceItem, nameof(IOrderProductItem), GetRequestedPromotions(item, order));
        }

        // Добавляет строку первого компонента под уникальным идентификатором из плагина
        private static void AddCompoundComponentLine(List<Line> lines, ref int index, IOrderCompoundItemComponent item, decimal amount, decimal basePriceItem)
        {
            // Compound components never carry requested promotions; the caller passes the
            // compound's amount and the component's own price.
            AddLine(lines, ref index, GetIds(item.Product), item.Id.ToString(), amount, basePriceItem, nameof(IOrderCompoundItemComponent), null);
        }

        // Добавляет строку модификатора под уникальным идентификатором из плагина
        private static void AddModifierLine(List<Line> lines, ref int index, IOrderModifierItem mod, decimal amount, decimal basePriceItem, IOrder order, bool useRequestedPromotions)
        {
            // Promotions are attached only when the caller asks for them; every caller in this
            // class passes true.
            AddLine(lines, ref index, GetIds(mod.Product), mod.Id.ToString(), amount, basePriceItem, nameof(IOrderModifierItem), useRequestedPromotions ? GetRequestedPromotions(mod, order) : null);
        }

        private static void AddFreeModifierLine(List<Line> lines, ref int index, IOrderModifierItem mod, decimal freeAmount, decimal basePriceItem, IOrder order, bool useRequestedPromotions)
        {
            // The "_free" suffix keeps the free part of a modifier apart from its paid part under
            // the same Guid. SetPaymentTypes splits line ids at '_' to map both parts back to that
            // Guid. AddItemModifiersWithSplits looks up splits under the same suffixed key.
            AddLine(lines, ref index, GetIds(mod.Product), mod.Id.ToString() + "_free", freeAmount, basePriceItem, nameof(IOrderModifierItem), useRequestedPromotions ? GetRequestedPromotions(mod, order) : null);
        }

        // Для случаем когда позиция заказа была разбита на несколько
        private static void AddSplitLines(
            List<Line> lines,
            ref int index,
            Dictionary<string, string> productIds,
            string lineId,
            string type,
            List<string> splitLineNumbers,
            List<Line> responseLines,
            List<RequestedPromotion> requestedPromotions)
        {
            // Each line number comes from the response lines, so the lookup below finds a match
            // for it. Every piece becomes its own request line, sharing one lineId but taking a
            // fresh number from the running index.
            foreach (var lineNumber in splitLineNumbers.OrderBy(x => x))
            {
                var line = responseLines.FirstOrDefault(l => l.lineNumber == lineNumber);
                // Quantity and base price are copied from the response piece rather than from the
                // order item. The request thus repeats the split the service returned, and the
                // requested promotions for the whole item are repeated on each piece.
                AddLine(lines, ref index, productIds, lineId, line.quantity, line.basePricePerItem, type, requestedPromotions);
            }
        }

        // Для случаем когда позиция заказа была разбита на несколько и добавление строки продукта
        private static void AddProductSplitLines(List<Line> lines, ref int index, IOrderProductItem item, IOrder order, List<string> splitLineNumbers, List<Line> responseLines)
        {
            // Product pieces keep the item's requested promotions.
            AddSplitLines(lines, ref index, GetIds(item.Product), item.Id.ToString(), nameof(IOrderProductItem), splitLineNumbers, responseLines, GetRequestedPromotions(item, order));
        }

        // Для случаем когда позиция заказа была разбита на несколько и добавление строки первого компонента
        private static void AddCompoundComponentSplitLines(List<Line> lines, ref int index, IOrderCompoundItemComponent item, List<string> splitLineNumbers, List<Line> responseLines)
        {
            // Compound component pieces carry no requested promotions.
            AddSplitLines(lines, ref index, GetIds(item.Product), item.Id.ToString(), nameof(IOrderCompoundItemComponent), splitLineNumbers, responseLines, null);
        }

        /// <summary>
        /// Splits each modifier into a free part and a paid part. The free part is Amount minus
        /// PayableAmount, at price 0, under id "_free". The paid part is PayableAmount at
        /// mod.Price. For example, Amount 3 and PayableAmount 1 give a free line of 2 and then a
        /// paid line of 1. A modifier with both amounts at 0 adds no line.
        /// </summary>
        private static void AddItemModifiers(List<Line> lines, ref int index, IEnumerable<IOrderModifierItem> modifiers, IOrder order, bool useRequestedPromotions)
        {
            foreach (IOrderModifierItem mod in modifiers)
            {
                // A fully paid modifier gives 0 here, so only the paid line is written.
                decimal freeAmount = mod.Amount - mod.PayableAmount;
                if (freeAmount > 0)
                {
                    AddFreeModifierLine(lines, ref index, mod, freeAmount, 0, order, useRequestedPromotions);
                }
                if (mod.PayableAmount > 0)
                {
                    AddModifierLine(lines, ref index, mod, mod.PayableAmount, mod.Price, order, useRequestedPromotions);
                }
            }
        }

        /// <summary>
        /// Same free/paid split as AddItemModifiers, but checks the split map first for each part.
        /// A part the last response divided is replaced by its response pieces. Other parts are
        /// built from the modifier as usual.
        /// </summary>
        private static void AddItemModifiersWithSplits(List<Line> lines, ref int index, IEnumerable<IOrderModifierItem> modifiers, IOrder order, Dictionary<string, List<string>> splittedLineIds, List<Line> responseLines, bool useRequestedPromotions)
        {
            foreach (IOrderModifierItem mod in modifiers)
            {
            	decimal freeAmount = mod.Amount - mod.PayableAmount;

                // Если модификатор бесплатный и разбился на несколько позиций, то отправляем все позиции, что есть в ответе
                if (freeAmount > 0)
                {
                    // The key must carry the same "_free" suffix that AddFreeModifierLine gives
                    // the line id, or a split free part would not be found.
                    if (splittedLineIds.TryGetValue(mod.Id.ToString() + "_free", out var splittedLines))
                    {
                        foreach (var lineNumber in splittedLines.OrderBy(x => x))
                        {
                            var line = responseLines.FirstOrDefault(l => l.lineNumber == lineNumber);
                            // Each free piece takes its quantity and price from the response
                            // instead of freeAmount and 0.
                            AddFreeModifierLine(lines, ref index, mod, line.quantity, line.basePricePerItem, order, useRequestedPromotions);
                        }
                    }
                    else
                    {
                        AddFreeModifierLine(lines, ref index, mod, freeAmount, 0, order, useRequestedPromotions);
                    }
                }
                if (mod.PayableAmount > 0)
                {
                    // The paid part is looked up under the bare modifier Guid.
                    if (splittedLineIds.TryGetValue(mod.Id.ToString(), out var splittedLines))
                    {
                        foreach (var lineNumber in splittedLines.OrderBy(x => x))
                        {
                            var line = responseLines.FirstOrDefault(l => l.lineNumber == lineNumber);
                            AddModifierLine(lines, ref index, mod, line.quantity, line.basePricePerItem, order, useRequestedPromotions);
                        }
                    }
                    else
                    {
                        AddModifierLine(lines, ref index, mod, mod.PayableAmount, mod.Price, order, useRequestedPromotions);
                    }
                }
            }
        }

        private static List<Line> GetLines(IOrder order)
        {
            var lines = new List<Line>();
            int index = 1;
            //В текущей раскладке заказа строки уже отсортированы
            foreach (var item in order.Items.Where(a => !a.Deleted))
            {
                if (item is IOrderProductItem product)
                {
                    // Product lines use the item's own amount and price; requested promotions come
                    // from the discounts applied to the item.
                    AddProductLine(lines, ref index, product, order, product.Amount, product.Price);

                    AddItemModifiers(lines, ref index, product.AssignedModifiers, order, true);
                }

                if (item is IOrderCompoundItem compound)
                {
                    // Either component may be missing; a missing one contributes neither its line
                    // nor its modifiers.
                    if (compound.PrimaryComponent != null)
                    {
                        // The component's quantity is the amount of the whole compound item,
                        // priced at the component's own price.
                        AddCompoundComponentLine(lines, ref index, compound.PrimaryComponent, compound.Amount, compound.PrimaryComponent.Price);

                        AddItemModifiers(lines, ref index, compound.PrimaryComponent.Modifiers, order, true);
                    }

                    if (compound.SecondaryComponent != null)
                    {
                        AddCompoundComponentLine(lines, ref index, compound.SecondaryComponent, compound.Amount, compound.SecondaryComponent.Price);

                        AddItemModifiers(lines, ref index, compound.SecondaryComponent.Modifiers, order, true);
                    }

                    // Common modifiers come after both components, so their line numbers follow
                    // the secondary component's modifiers.
                    AddItemModifiers(lines, ref index, compound.CommonModifiers, order, true);
                }
            }

            return lines;
        }

        // Формируем строки предчека при создании заказа на оплату
        private static List<Line> GetLinesForPurchase(IOrder order, StorageData data)
        {
            var initialLines = GetLines(order);

            // With no stored data there is no earlier response to compare with.
            if (data == null)
            {
                return initialLines;
            }

            if (data.response?.order?.lines == null)
            {
                return initialLines;
            }

            if (data.response.order.lines.Count == 0)
            {
                return initialLines;
            }

            // Если стролько же сколько строк сформировали для прайса, значит ничего не разбилось, отправляем как есть
            if (data.response.order.lines.Count == initialLines.Count)
            {
                return initialLines;
            }

            // В полученных строках нашли разбитые, те строки у которых lineIds повторяются (можно сгруппировать по lineIds) и берем lineNumber из этих строк
            var splittedLineIds = data.response.order.lines.GroupBy(x => x.lineId).Where(g => g.Count() > 1).ToDictionary(g => g.Key, g => g.Select(l => l.lineNumber).ToList());

            // Counts can differ without any duplicated id, for example when the response holds
            // fewer lines; the built lines are sent in that case too.
            if (splittedLineIds.Count == 0)
            {
                // Если нет разбитых строк, то просто отсылаем строки как есть
                return initialLines;
            }
            else
            {

                // Logs each split id with its response line numbers before rebuilding.
                _logger.InfoOrder($"Order has splitted lines: {string.Join("; ", splittedLineIds.Select(x => $"Id: {x.Key} ({string.Join(", ", x.Value)})"))}", order, nameof(GetLinesForPurchase));
            }

            var lines = new List<Line>();
            // The rebuilt sequence restarts at 1, so request line numbers can differ from the
            // response numbers the pieces came from.
            int index = 1;
            //В текущей раскладке заказа строки уже отсортированы
            foreach (var item in order.Items.Where(a => !a.Deleted))
            {
                if (item is IOrderProductItem product)
                {
                    // The product's split map key is its bare Guid, matching the lineId
                    // AddProductLine gave it.
                    if (splittedLineIds.TryGetValue(product.Id.ToString(), out var splittedLines))
                    {
                        // Если строка была разделена, то выбираем номера разделенных строк и добавляем их
                        AddProductSplitLines(lines, ref index, product, order, splittedLines, data.response.order.lines);
                    }
                    else
                    {
                        AddProductLine(lines, ref index, product, order, product.Amount, product.Price);
                    }

                    // Modifiers are checked against the same map, under the bare and "_free" keys.
                    AddItemModifiersWithSplits(lines, ref index, product.AssignedModifiers, order, splittedLineIds, data.response.order.lines, true);
                }

                if (item is IOrderCompoundItem compound)
                {
                    if (compound.PrimaryComponent != null)
                    {
                        // Components are matched by their own Guid, not by the compound item's
                        // Guid.
                        if (splittedLineIds.TryGetValue(compound.PrimaryComponent.Id.ToString(), out var splittedLines))
                        {
                            // Если строка была разделена, то выбираем номера разделенных строк и добавляем их
                            AddCompoundComponentSplitLines(lines, ref index, compound.PrimaryComponent, splittedLines, data.response.order.lines);
                        }
                        else
                        {
                            AddCompoundComponentLine(lines, ref index, compound.PrimaryComponent, compound.Amount, compound.PrimaryComponent.Price);
                        }

                        AddItemModifiersWithSplits(lines, ref index, compound.PrimaryComponent.Modifiers, order, splittedLineIds, data.response.order.lines, true);
                    }

                    if (compound.SecondaryComponent != null)
                    {
                        if (splittedLineIds.TryGetValue(compound.SecondaryComponent.Id.ToString(), out var splittedLines))
                        {
                            // Если строка была разделена, то выбираем номера разделенных строк и добавляем их
                            AddCompoundComponentSplitLines(lines, ref index, compound.SecondaryComponent, splittedLines, data.response.order.lines);
                        }
                        else
                        {
                            AddCompoundComponentLine(lines, ref index, compound.SecondaryComponent, compound.Amount, compound.SecondaryComponent.Price);
                        }

                        AddItemModifiersWithSplits(lines, ref index, compound.SecondaryComponent.Modifiers, order, splittedLineIds, data.response.order.lines, true);
                    }

                    // Common modifiers also go through the split check, after both components, as
                    // in GetLines.
                    AddItemModifiersWithSplits(lines, ref index, compound.CommonModifiers, order, splittedLineIds, data.response.order.lines, true);
                }
            }

            return lines;
        }

        /// <summary>
        /// Returns null when the item has no discount (ResultSum equals Cost). Otherwise it lists
        /// every discount not of the plugin's own type, each with its amount. sum starts at the
        /// item's total discount and every applied discount is subtracted from it, including the
        /// plugin's own. Any remainder is added to the last entry. For example: Cost 100, ResultSum
        /// 80, another discount of 15 and the plugin's 5 on this item. That gives one entry of 15
        /// and a remainder of 0.
        /// </summary>
        private static List<RequestedPromotion> GetRequestedPromotions(IOrderProductItem item, IOrder order)
        {
            if (item.ResultSum == item.Cost)
            {
                return null;
            }
            var r = new List<RequestedPromotion>();
            decimal sum = item.Cost - item.ResultSum;


            // Discounts that carry a per-item dictionary are item-level; only those naming this
            // item's Id count.
            foreach (var x in order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId != null))
            {
                if (x.DiscountSumByOrderItemId.ContainsKey(item.Id))
                {
                    if (x.Discount.DiscountType.Id != MindBoxPlugin.DiscountType.Id)
                    {
                        r.Add(new RequestedPromotion
                        {
                            type = "discount",
                            amount = x.DiscountSumByOrderItemId[item.Id],
                            promotion = new Promotion
                            {
                                name = x.Discount.DiscountType.Name,
                                ids = new Ids
                                {
                                    externalId = x.Discount.DiscountType.Id.ToString()
                                }
                            }
                        });
                    }
                    // Вычитаем сумму у всех скидок, даже у miniBoxBraratro
                    // Это необходимо, чтобы в позиции отправлялась та же сумма минус списанные бонусы, что и в сумме заказа
                    sum -= x.DiscountSumByOrderItemId[item.Id];
                }
            }

            // Order-level discounts (no per-item dictionary) are shared out by cost. The share is
            // DiscountSum * Cost / FullSum, divided again by the number of order-level discounts.
            // For example, DiscountSum 30, Cost 100 and FullSum 300 with one such discount give a
            // share of 10. With two such discounts of 30 each, each share is 5.
            var orderDiscounts = order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId == null).ToList();
            foreach (var orderDiscount in orderDiscounts)
            {
                var share = orderDiscount.DiscountSum * item.Cost / order.FullSum / orderDiscounts.Count;
                if (orderDiscount.Discount.DiscountType.Id != MindBoxPlugin.DiscountType.Id)
                {
                    r.Add(new RequestedPromotion
                    {
                        //придуманное мной значение
                        type = "discount",
                        amount = share,
                        promotion = new Promotion
                        {
                            name = orderDiscount.Discount.DiscountType.Name,
                            ids = new Ids
                            {
                                externalId = orderDiscount.Discount.DiscountType.Id.ToString()
                            }
                        }
                    });
                }
                // The plugin's own order-level discount is subtracted as well, though no entry is
                // added for it.
                sum -= share;
            }

            // When every discount on the item is the plugin's own, r stays empty and the remainder
            // is dropped. The method then returns an empty list, not null.
            if (sum != 0 && r.Count > 0)
            {//если есть остаток
                r.LastOrDefault().amount += sum;
            }
            return r;
        }

        /// <summary>
        /// Same calculation as the product overload, taking the item's Cost, ResultSum and Id from
        /// a modifier. It is called for both the free and the paid line of a modifier, so both
        /// lines get the same list.
        /// </summary>
        private static List<RequestedPromotion> GetRequestedPromotions(IOrderModifierItem item, IOrder order)
        {
            if (item.ResultSum == item.Cost)
            {
                return null;
            }
            var r = new List<RequestedPromotion>();
            decimal sum = item.Cost - item.ResultSum;


            foreach (var x in order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId != null))
            {
                if (x.DiscountSumByOrderItemId.ContainsKey(item.Id))
                {
                    if (x.Discount.DiscountType.Id != MindBoxPlugin.DiscountType.Id)
                    {
                        r.Add(new RequestedPromotion
                        {
                            type = "discount",
                            amount = x.DiscountSumByOrderItemId[item.Id],
                            promotion = new Promotion
                            {
                                name = x.Discount.DiscountType.Name,
                                ids = new Ids
                                {
                                    externalId = x.Discount.DiscountType.Id.ToString()
                                }
                            }
                        });
                    }                    
                    // Вычитаем сумму у всех скидок, даже у miniBoxBraratro
                    // Это необходимо, чтобы в позиции отправлялась та же сумма минус списанные бонусы, что и в сумме заказа
                    sum -= x.DiscountSumByOrderItemId[item.Id];
                }
            }

            var orderDiscounts = order.AppliedDiscounts.Where(x => x.DiscountSumByOrderItemId == null).ToList();
            foreach (var orderDiscount in orderDiscounts)
            {
                var share = orderDiscount.DiscountSum * item.Cost / order.FullSum / orderDiscounts.Count;
                if (orderDiscount.Discount.DiscountType.Id != MindBoxPlugin.DiscountType.Id)
                {
                    r.Add(new RequestedPromotion
                    {
                        //придуманное мной значение
                        type = "discount",
                        amount = share,
                        promotion = new Promotion
                        {
                            name = orderDiscount.Discount.DiscountType.Name,
                            ids = new Ids
                            {
                                externalId = orderDiscount.Discount.DiscountType.Id.ToString()
                            }
                        }
                    });
                }
                sum -= share;
            }

            if (sum != 0 && r.Count > 0)
            {//если есть остаток
                r.LastOrDefault().amount += sum;
            }
            return r;
        }

        /// <summary>
        /// Builds the product id map with one key, named by the product_id setting. The value is
        /// the product Guid when send_product_id is set, otherwise the product's Number.
        /// </summary>
        public static Dictionary<string, string> GetIds(IProduct product) => new Dictionary<string, string>()
        {
            { Settings.Default.product_id, Settings.Default.send_product_id ? product.Id.ToString() : product.Number }
        };

        /// <summary>
        /// Same single-key map, with the value given by the caller.
        /// </summary>
        public static Dictionary<string, string> GetIds(string id) => new Dictionary<string, string>()
        {
            { Settings.Default.product_id, id }
        };

        /// <summary>
        /// Return lines use the same running index as order lines but send the status as a plain
        /// string. They carry no item type and no requested promotions.
        /// </summary>
        private static void AddReturnLine(List<Line> lines, ref int index, Dictionary<string, string> productIds, string lineId, decimal quantity, decimal basePricePerItem)
        {
            lines.Add(new ReturnLine
            {
                product = new Product
                {
                    ids = productIds
                },
                lineId = lineId,
                lineNumber = (index++).ToString(),
                quantity = quantity,
                basePricePerItem = basePricePerItem,
                minPricePerItem = 0 /*from mindbox*/,
                status = "braratroReturn" /*from mindbox*/
            });
        }

        // Добавляет строку продукта под уникальным идентификатором из плагина
        private static void AddReturnProductLine(List<Line> lines, ref int index, IOrderProductItem item, decimal amount, decimal basePricePerItem)
        {
            // The return line id is the order item's Guid, as on the purchase line.
            AddReturnLine(lines, ref index, GetIds(item.Product), item.Id.ToString(), amount, basePricePerItem);
        }

        // Добавляет строку первого компонента под уникальным идентификатором из плагина
        private static void AddReturnCompoundComponentLine(List<Line> lines, ref int index, IOrderCompoundItemComponent item, decimal amount, decimal basePricePerItem)
        {
            AddReturnLine(lines, ref index, GetIds(item.Product), item.Id.ToString(), amount, basePricePerItem);
        }

        // Добавляет строку модификатора под уникальным идентификатором из плагина
        private static void AddReturnModifierLine(List<Line> lines, ref int index, IOrderModifierItem mod, decimal amount, decimal basePricePerItem)
        {
            AddReturnLine(lines, ref index, GetIds(mod.Product), mod.Id.ToString(), amount, basePricePerItem);
        }

        private static void AddReturnFreeModifierLine(List<Line> lines, ref int index, IOrderModifierItem mod, decimal freeAmount, decimal basePricePerItem)
        {
            // The "_free" suffix matches the one used on purchase lines, so the free part of a
            // modifier is returned under the same id.
            AddReturnLine(lines, ref index, GetIds(mod.Product), mod.Id.ToString() + "_free", freeAmount, basePricePerItem);
        }

        /// <summary>
        /// Same free/paid split as AddItemModifiers: the free part at price 0, then the paid part.
        /// Here the paid part is priced at the catalogue price mod.Product.Price rather than
        /// mod.Price.
        /// </summary>
        private static void AddReturnModifiers(List<Line> lines, ref int index, IEnumerable<IOrderModifierItem> modifiers)
        {
            foreach (IOrderModifierItem mod in modifiers)
            {
                decimal freeAmount = mod.Amount - mod.PayableAmount;
                if (freeAmount > 0)
                {
                    AddReturnFreeModifierLine(lines, ref index, mod, freeAmount, 0);
                }
                if (mod.PayableAmount > 0)
                {
                    AddReturnModifierLine(lines, ref index, mod, mod.PayableAmount, mod.Product.Price);
                }
            }
        }

        /// <summary>
        /// Repeats GetLines's traversal and numbering for a return, with no split handling and no
        /// promotions. Product lines use the catalogue price product.Product.Price; compound
        /// components use the component's Price.
        /// </summary>
        private static List<Line> GetReturnLines(IOrder order)
        {
            var lines = new List<Line>();
            int index = 1;
            //В текущей раскладке заказа строки уже отсортированы
            foreach (var item in order.Items.Where(a => !a.Deleted))
            {
                if (item is IOrderProductItem product)
                {
                    AddReturnProductLine(lines, ref index, product, product.Amount, product.Product.Price);
                    AddReturnModifiers(lines, ref index, product.AssignedModifiers);
                }

                if (item is IOrderCompoundItem compound)
                {
                    if (compound.PrimaryComponent != null)
                    {
                        AddReturnCompoundComponentLine(lines, ref index, compound.PrimaryComponent, compound.Amount, compound.PrimaryComponent.Price);
                        AddReturnModifiers(lines, ref index, compound.PrimaryComponent.Modifiers);
                    }

                    if (compound.SecondaryComponent != null)
                    {
                        AddReturnCompoundComponentLine(lines, ref index, compound.SecondaryComponent, compound.Amount, compound.SecondaryComponent.Price);
                        AddReturnModifiers(lines, ref index, compound.SecondaryComponent.Modifiers);
                    }

                    AddReturnModifiers(lines, ref index, compound.CommonModifiers);
                }
            }

            return lines;
        }

        /// <summary>
        /// Sends the order for purchase once per state. It skips silently when the state is already
        /// Payment, Confirmed or Cancelled, and throws when no data is stored. Authorized orders
        /// move to State.Payment and keep the response; anonymous ones move to State.Confirmed.
        /// Storage is saved on every path, and any failure reaches the caller as
        /// PaymentActionFailedException.
        /// </summary>
        public static void Payment(IOrder order, decimal? bonus = null)
        {
            try
            {
                var data = Storage.GetData(order.Id);
                if (data != null)
                {
                    if (data.state == State.Payment || data.state == State.Confirmed || data.state == State.Cancelled)
                    {
                        return;
                    }

                    // A new transaction id is made on every attempt that gets past the state
                    // check, so a repeat after a failure uses a fresh id.
                    data.transaction = Guid.NewGuid().ToString();

                    // discountSum is only written to the log below; it does not enter the request.
                    decimal discountSum = order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType?.Id == MindBoxPlugin.DiscountType?.Id)?.DiscountSum ?? 0;
                    decimal discountPayment = order.Payments.FirstOrDefault(p => p.Type?.Id == MindBoxPlugin.DiscountType?.Id)?.Sum ?? 0;
                    // An explicit bonus argument takes precedence over the order's bonus payment.
                    // For example, with ResultSum 1000, a bonus payment of 200 and no discount
                    // payment, totalPrice below is 800.
                    decimal bonusPayment = bonus ?? order.Payments.FirstOrDefault(a => a.Type.Id == MindBoxPlugin.BonusType?.Id)?.Sum ?? 0;

                    _logger.InfoOrder($"Payment. order.ResultSum: {order.ResultSum}, bonusPayment: {bonusPayment}" +
                        $" (bonus: {bonus}), discountSum: {discountSum}, discountPayment: {discountPayment}, response.totalPrice: {data.response?.order?.totalPrice?.ToString() ?? "<NULL>"}", order, nameof(Payment));

                    var request = new PrechequeRequest
                    {
                        customer = data != null && data.customer != null ? new Customer { ids = new Ids { mindboxId = data.customer.ids.mindboxId } } : null,
                        pointOfContact = MindBox.PointId,
                        order = new Order
                        {
                            ids = new Ids
                            {
                                externalId = order.Id.ToString()
                            },
                            customFields = new { waiter = order.Waiter?.Name },
                            lines = GetLinesForPurchase(order, data),
                            totalPrice = order.ResultSum - discountPayment - bonusPayment
                        }
                    };

                    if (data != null && !string.IsNullOrEmpty(data.promocode))
                    {
                        request.order.coupons = new List<Coupon>()
                        {
                            new Coupon()
                            {
                                ids = new Ids()
                                {
                                    code = data.promocode
                                }
                            }
                        };
                    }

                    // The bonus points carry only an amount, with no balance type, and are sent
                    // only for a known customer.
                    if (request.customer != null)
                    {
                        request.order.bonusPoints = new List<BonusPoint>()
                        {
                            new BonusPoint()
                            {
                                amount = bonusPayment
                            }
                        };
                    }

                    PrechequeResponse response = null;
                    string error = null;

                    if (request.customer != null)
                    {
                        // The customer is rebuilt here to add the stored mobile phone to the
                        // mindboxId.
                        request.customer = new Customer
                        {
                            ids = new Ids
                            {
                                mindboxId = data.customer.ids.mindboxId
                            },
                            mobilePhone = data.customer.mobilePhone
                        };
                        response = MindBox.CreateAuthorizedOrder(request, data.transaction, out error);
                        // The response is stored before the checks below, so a price-change
                        // response is saved too by the finally block.
                        data.response = response;
                        // This status is checked before the error text. If the response itself is
                        // null, reading it throws, and the general catch turns that into a
                        // PaymentActionFailedException.
                        if (response.order.processingStatus == "PriceHasBeenChanged")
                        {
                            throw new PaymentActionFailedException("Ошибка при оплате. Необходимо выполнить пересчет суммы. Выберите тип оплаты снова");
                        }
                        if (!String.IsNullOrEmpty(error))
                        {
                            throw new PaymentActionFailedException(error);
                        }
                        // Only the authorized path moves to State.Payment; after that, a repeat
                        // call returns at the state check.
                        data.state = State.Payment;
                    }
                    else
                    {
                        // The anonymous path leaves data.response unchanged.
                        response = MindBox.CreateAnonymousOrder(request, data.transaction, out error);
                        if (response.order.processingStatus == "PriceHasBeenChanged")
                        {
                            throw new PaymentActionFailedException("Ошибка при оплате. Необходимо выполнить пересчет суммы. Выберите тип оплаты снова");
                        }
                        if (!String.IsNullOrEmpty(error))
                        {
                            throw new PaymentActionFailedException(error);
                        }
                        // Anonymous orders go straight to State.Confirmed.
                        data.state = State.Confirmed;
                    }
                }
                else
                {
                    throw new PaymentActionFailedException("Не привязан клиент");
                }
            }
            catch (PaymentActionFailedException pae)
            {
                _logger.ErrorOrder("Payment action failed on payment", order, pae, nameof(Payment));
                throw;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on payment", order, e, nameof(Payment));
                throw new PaymentActionFailedException(e.Message);
            }
            finally
            {
                // Saves the new transaction id, state and any stored response, even when the
                // payment failed.
                Storage.Save(order.Id);
            }
        }

        /// <summary>
        /// Handles delivery orders paid with the payment type named by the payment_type setting. It
        /// removes those payments and keeps their sum as a bonus to withdraw. It then finds the
        /// customer by the order's phone, stores them as authorized and recalculates. Failures are
        /// logged and never reach the caller. Orders that are not deliveries are ignored.
        /// </summary>
        internal static void HandleDelivery(IOrder order, IOperationService operations, IViewManager vm)
        {
            //Баллы списываются при оплате заказа на доставку
            if (order is IDeliveryOrder delivery_order)
            {
                _logger.InfoOrder($"HandleDelivery", order, nameof(HandleDelivery));

                //Проверяем совпадение оплаты с типом оплаты, привязанным к плагину
                if (delivery_order.Payments.Any(a => a.Type.Name == Settings.Default.payment_type))
                {
                    _logger.InfoOrder($"Match success", order, nameof(HandleDelivery));
                    try
                    {
                        var bonus = 0m;

                        //Delete payments
                        foreach (var p in delivery_order.Payments)
                        {
                            if (p.Type.Name == Settings.Default.payment_type)
                            {
                                // The sum is taken before the delete attempts, so it counts even
                                // when deleting fails. With several matching payments, the last
                                // one's sum is kept.
                                bonus = p.Sum;

                                try
                                {
                                    _logger.InfoOrder($"DeletePaymentItem {p.Type.Name}", order, nameof(HandleDelivery));
                                    // Each delete is given a freshly fetched delivery order rather
                                    // than the loop's delivery_order.
                                    operations.DeletePaymentItem(p, PluginContext.Operations.GetDeliveryOrderById(delivery_order.Id), CredentialsHelper.GetCredentials());
                                }
                                catch (EntityAlreadyInUseException ex)
                                {
                                    _logger.WarnOrder("Payment item is already in use, skipping", order, ex, nameof(HandleDelivery));
                                    // An in-use payment item skips the external delete for that
                                    // payment as well.
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    // Any other failure is only logged, and the external delete
                                    // below is still attempted.
                                    _logger.ErrorOrder("Error on delete payment item", order, ex, nameof(HandleDelivery));
                                }

                                try
                                {
                                    _logger.InfoOrder($"DeleteExternalPaymentItem {p.Type.Name}", order, nameof(HandleDelivery));
                                    operations.DeleteExternalPaymentItem(p, PluginContext.Operations.GetDeliveryOrderById(delivery_order.Id), CredentialsHelper.GetCredentials());
                                }
                                catch (EntityAlreadyInUseException ex)
                                {
                                    _logger.WarnOrder("External payment item is already in use, skipping", order, ex, nameof(HandleDelivery));
                                }
                                catch (Exception ex)
                                {
                                    _logger.ErrorOrder("Error on delete external payment item", order, ex, nameof(HandleDelivery));
                                }
                            }
                        }

                        //Find client
                        var phone = delivery_order.Phone;
                        string error = null;

                        // The leading plus is stripped; for example "+123" is sent as "123".
                        var customer_result = MindBox.CheckCustomer(phone.TrimStart('+'), out error);

                        // CheckError shows its popup before returning false, so the operator sees
                        // why processing stopped. The stored data is left as it was.
                        if (!CheckError(vm, error))
                        {//If error then skip execution (not replace storage data)
                            return;
                        }

                        if (!CheckError(vm, customer_result) || customer_result.customer.processingStatus == "NotFound")
                        {//If checkerror or processing status == "NotFound" then skip execution (not replace storage data)
                            return;
                        }

                        //Replace storage data
                        AddOrReplaceStorageData(customer_result.customer, customer_result.balances, delivery_order.Id, true, operations);

                        //Refresh request
                        var data = Storage.GetData(delivery_order.Id);
                        //Установить withdraw в зависимости от типа оплаты
                        data.withdraw = bonus > 0;
                        // A bonus of 0 sets withdraw to false, so no bonus points are requested.
                        data.withdrawamount = bonus;

                        // The order is fetched again after the payment deletions. No promocode
                        // dialog is shown on this path.
                        data.response = UpdatePrecheque(data, PluginContext.Operations.GetOrderById(delivery_order.Id), false);
                        Storage.Save(delivery_order.Id);

                        _logger.InfoOrder($"Success", order, nameof(HandleDelivery));
                    }
                    catch(Exception e)
                    {
                        _logger.ErrorOrder("Error on handle delivery", order, e, nameof(HandleDelivery));
                    }
                }
                else
                {
                    _logger.InfoOrder($"Math failed", order, nameof(HandleDelivery));
                }
            }
        }

        /// <summary>
        /// Asks for SMS confirmation only when the customer's isMobilePhoneConfirmed is explicitly
        /// false. A null customer or a null flag passes without confirmation. ConfirmPhone is
        /// called with send set, so a code is sent first.
        /// </summary>
        internal static bool CheckSms(CustomerResponse customer_result, IViewManager vm)
        {
            if (customer_result != null && customer_result.customer?.isMobilePhoneConfirmed == false)
            {
                return ConfirmPhone(vm, customer_result?.customer?.mobilePhone, true);
            }
            return true;
        }

        /// <summary>
        /// Sends the order through MindBox.Offline using the stored customer. It returns with error
        /// set to null when no customer is stored or the order cannot be found.
        /// </summary>
        internal static void Offline(StorageData data, out string error)
        {
            error = null;

            if (data.customer == null)
            {
                return;
            }

            var request = new PrechequeRequest();
            var order = PluginContext.Operations.TryGetOrderById(data.orderId);
            if (order == null)
            {
                error = null;
                return;
            }
            request.customer = data.customer;
            request.order = new Order
            {
                ids = new Ids
                {
                    externalId = order.Id.ToString()
                },
                lines = GetLinesForPurchase(order, data),
                totalPrice = data.response?.order?.totalPrice ?? order.ResultSum
            };
            MindBox.Offline(request, out error);
        }
        /// <summary>
        /// Fetches the order by id, logs and hands over to the IOrder overload.
        /// </summary>
        internal static void ReturnPayment(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            _logger.InfoOrder($"ReturnPayment", order, nameof(ReturnPayment));
            ReturnPayment(order);
        }
        /// <summary>
        /// Sends return lines for the order once. It returns silently when the state is already
        /// Cancelled, and throws when no data is stored. Failures reach the caller as
        /// PaymentActionFailedException, and Storage is saved on every path.
        /// </summary>
        internal static void ReturnPayment(IOrder order)
        {
            try
            {
                _logger.InfoOrder($"Return payment for order", order, nameof(ReturnPayment));

                var data = Storage.GetData(order.Id);
                if (data != null)
                {
                    if (data.state == State.Cancelled)
                    {
                        return;
                    }
                    // The state is set before the call, so a failed return still leaves
                    // State.Cancelled, which the finally block saves.
                    data.state = State.Cancelled;

                    // The return request carries no customer, only the order's externalId and its
                    // return lines.
                    var request = new PrechequeRequest();

                    request.order = new Order
                    {
                        ids = new Ids
                        {
                            externalId = order.Id.ToString()
                        },
                        lines = GetReturnLines(order)
                    };

                    string error;
                    MindBox.Return(request, out error);

                    if (!String.IsNullOrEmpty(error))
                    {
                        throw new PaymentActionFailedException(error);
                    }
                }
                else
                {
                    throw new PaymentActionFailedException("Не привязан клиент");
                }
            }
            catch (PaymentActionFailedException pae)
            {
                _logger.ErrorOrder("Payment action failed on return payment", order, pae, nameof(ReturnPayment));
                throw;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on return payment", order, e, nameof(ReturnPayment));
                throw new PaymentActionFailedException(e.Message);
            }
            finally
            {
                Storage.Save(order.Id);
            }
        }

        //Show user window
        public static void ShowMemberInfo(Guid orderId, IViewManager vm, IOperationService operations)
        {
            var data = Storage.GetData(orderId);
            if (data == null)
            {
                return;
            }

            var order = PluginContext.Operations.GetOrderById(orderId);
            _logger.InfoOrder("ShowMemberInfo", order, nameof(ShowMemberInfo));

            // This is the first of up to three recalculations in this method; the promocode error
            // dialog is left off (default false).
            data.response = UpdatePrecheque(data, PluginContext.Operations.GetOrderById(orderId));
            // Without customer ids the window is not shown, but the refreshed response is still
            // saved below.
            if (data?.customer?.ids != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var uw = new UserWindow(data, PluginContext.Operations.GetOrderById(orderId), vm);
                    uw.ShowDialog();

                    _logger.InfoOrder("UserWindow closed, action: " + uw.Actions, order, nameof(ShowMemberInfo));

                    switch (uw.Actions)
                    {
                        // Write-off requests the amount entered in the window and recalculates. If
                        // the service spent a different amount for the configured balance type,
                        // that amount is adopted and the order is recalculated again. For example,
                        // a request of 500 answered with 300 spent sets withdrawamount to 300
                        // before the third call.
                        case Actions.WriteOff:

                            data.withdraw = true;
                            data.withdrawamount = uw.WriteOff;
                            data.response = UpdatePrecheque(data, PluginContext.Operations.GetOrderById(orderId));
                            if (data.response?.order?.bonusPointsInfoPerBalanceType?.FirstOrDefault(x => x.balanceType?.ids.systemName == Settings.Default.balance_name) is BonusPointsInfo info && data.withdrawamount != info.spentAmountForCurrentOrder)
                            {
                                data.withdrawamount = info.spentAmountForCurrentOrder;
                                _logger.InfoOrder($"Withdraw amount {data.withdrawamount} != data.response.order.totalBonusPointsInfo.spentAmountForCurrentOrder {info.spentAmountForCurrentOrder}", order, nameof(ShowMemberInfo));
                                data.response = UpdatePrecheque(data, PluginContext.Operations.GetOrderById(orderId));
                            }

                            break;
                        case Actions.Clear:
                            _logger.InfoOrder($"Remove data", order, nameof(ShowMemberInfo));
                            // Clear drops the stored data for the order, then detaches the client
                            // and the plugin discount.
                            Storage.RemoveData(orderId, true);

                            var currentOrder = PluginContext.Operations.GetOrderById(orderId);
                            // Guid.Empty means no Front client was attached by
                            // AddOrReplaceStorageData, so there is nothing to remove.
                            if (data.client != Guid.Empty)
                            {
                                _logger.InfoOrder($"Remove client", currentOrder, nameof(ShowMemberInfo));
                                operations.RemoveOrderClient(PluginContext.Operations.GetOrderById(orderId), PluginContext.Operations.GetClientById(data.client), CredentialsHelper.GetCredentials());
                                _logger.InfoOrder($"Remove client success", currentOrder, nameof(ShowMemberInfo));
                            }
                            // The plugin discount is removed even when no client was attached.
                            ClearDiscount(operations, currentOrder);

                            break;
                        case Actions.Cancel:
                            break;
                        case Actions.Accrue:
                            break;
                        default:
                            break;
                    }
                });
            }

            Storage.Save(orderId);
        }

        /// <summary>
        /// Shows the customer window for a lookup result that has no order, and waits until it
        /// closes.
        /// </summary>
        public static void ShowMemberInfo(CustomerResponse response, IViewManager vm)
        {
            Application.Current.Dispatcher.Invoke(() => {
                var uw = new UserWindow(response, vm);
                uw.ShowDialog();
            });
        }

        //Find client in mindbox and replace storage data
        public static bool FindClient(Guid orderId, IViewManager vm, IOperationService operations, bool authorizedIfSuccess = false, string card = null, string phone = null)
        {
            try
            {
                _logger.InfoOrder($"FindClient. Card: '{card}', Phone: '{phone}'", orderId, nameof(FindClient));

                CustomerResponse customer_result = null;
                string error = null;

                _logger.InfoOrder($"Find client", orderId, nameof(FindClient));
                // When neither value is passed in, the operator is asked for one; the
                // disable_manual_input setting is passed on to the dialog.
                if (string.IsNullOrEmpty(card) && string.IsNullOrEmpty(phone))
                {
                    var result = Dialog.ShowPhoneOrCardInputDialog(vm, "Поиск клиента", Settings.Default.disable_manual_input);
                    phone = result.phone;
                    card = result.card;
                }
                _logger.InfoOrder($"Phone is {phone}, card is {card}", orderId, nameof(FindClient));

                if (string.IsNullOrEmpty(phone) && string.IsNullOrEmpty(card))
                {
                    Dialog.ShowOkPopup(vm, "Поиск клиента", "Клиент не найден");
                    return false;
                }

                // Only a non-null phone is validated; an empty card with a valid phone goes on to
                // the lookup.
                if (phone != null && !PhoneValidator.IsPhoneNumber(phone))
                {
                    Dialog.ShowOkPopup(vm, "Поиск клиента", "Некорректный номер телефона");
                    return false;
                }
                if (!string.IsNullOrEmpty(phone))
                {
                    // The phone is sent in the format PhoneValidator produces.
                    customer_result = MindBox.CheckCustomer(PhoneValidator.FormatPhoneNumber(phone), out error);
                }

                // The card lookup runs after the phone lookup, so when both are given the card
                // result and its error are the ones kept.
                if (!string.IsNullOrEmpty(card))
                {
                    customer_result = MindBox.CheckCustomerCard(card, out error);
                }

                if (!CheckError(vm, error))
                {
                    return false;
                }

                // CheckError has already shown a popup for a failed status. Registration is
                // offered only when a view manager and a phone exist, and runs only after the
                // operator answers yes.
                if (!CheckError(vm, customer_result) || customer_result.customer.processingStatus == "NotFound")
                {
                    if (vm != null && phone != null && Dialog.ShowYesNoPopup(vm, "Не удалось найти клиента", "Зарегистрировать?") && MindBoxPlugin.RegisterCustomer(phone, vm))
                    {
                        // After registering, the customer is looked up again by phone to get the
                        // new record.
                        customer_result = MindBox.CheckCustomer(PhoneValidator.FormatPhoneNumber(phone), out error);
                        if (string.IsNullOrEmpty(customer_result.customer?.mobilePhone) && Settings.Default.send_sms_confirm)
                        {//if no phone and sms confirm enabled, announce about error and skip execution
                            Dialog.ShowOkPopup(vm, "Поиск клиента", "У клиента не задан номер телефона. Оплата требует подтверждения по телефону");
                            return false;
                        }

                        //Replace storage data
                        AddOrReplaceStorageData(customer_result.customer, customer_result.balances, orderId, false, operations);
                        return true;
                    }
                    return false;
                }
                else
                {
                    // A found customer with no phone is refused when send_sms_confirm is on, since
                    // the confirmation cannot be sent.
                    if (string.IsNullOrEmpty(customer_result.customer.mobilePhone) && Settings.Default.send_sms_confirm)
                    {//if no phone and sms confirm enabled, announce about error and skip execution
                        Dialog.ShowOkPopup(vm, "Поиск клиента", "У клиента не задан номер телефона. Оплата требует подтверждения по телефону");
                        return false;
                    }

                    // Shows last and first name for 5 seconds. The balance is taken from the
                    // configured balance name and left out when balances is null.
                    PluginContext.Operations.AddNotificationMessage($"{customer_result.customer.lastName} {customer_result.customer.firstName}." +
                        (customer_result.balances == null ? "" : " Баланс: " + customer_result.balances.FirstOrDefault(a => a.systemName == Settings.Default.balance_name)?.total), "Mindbox", TimeSpan.FromSeconds(5));
                }

                if (!Helper.CheckSms(customer_result, vm))
                {
                    return false;
                }

                // Only a found customer that passed the SMS check is stored with the caller's
                // authorizedIfSuccess flag.
                AddOrReplaceStorageData(customer_result.customer, customer_result.balances, orderId, authorizedIfSuccess, operations);
                return true;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on find client", orderId, e, nameof(FindClient));
            }
            return false;
        }

        /// <summary>
        /// Optionally attaches a Front client, then creates or updates the order's StorageData and
        /// saves it. A client is found by phone or created, and is attached only when operations is
        /// given and the customer has a phone. On update only customer, balances, authorized and
        /// client are overwritten; state, promocode, withdraw and response are kept.
        /// </summary>
        public static void AddOrReplaceStorageData(Customer customer, List<Balance> balances, Guid orderId, bool authorized, IOperationService operations)
        {
            Guid clientId = Guid.Empty;
			//Добавление клиента
			if (operations != null)
            {
                if (!string.IsNullOrEmpty(customer?.mobilePhone))
                {
                    try
                    {
                        _logger.InfoOrder($"AddClient {customer.mobilePhone}", orderId, nameof(AddOrReplaceStorageData));
                        var client = PluginContext.Operations.TryGetClientByPhone(customer.mobilePhone, CredentialsHelper.GetCredentials());
                        if (client == null)
                        {
                            // Null name parts interpolate as empty. For example, last "A", first
                            // "B" and no middle name give "A B" after Trim. All three empty leave
                            // only spaces and fall back to the fixed guest name.
                            var name = $"{customer.lastName} {customer.firstName} {customer.middleName}".Trim();
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                name = "Гость";
                            }

                            client = PluginContext.Operations.CreateClient(
                                Guid.NewGuid(), 
                                name, new List<PhoneDto>() { new PhoneDto() { IsMain = true, PhoneValue = customer.mobilePhone } }, null, DateTime.Now
                                , CredentialsHelper.GetCredentials());
                        }

                        // clientId is set before AddClientToOrder, so if attaching fails the
                        // stored client still holds this client's id.
                        clientId = client.Id;
                        operations.AddClientToOrder(PluginContext.Operations.GetOrderById(orderId), client, CredentialsHelper.GetCredentials());
                    }
                    catch (Exception e)
                    {
                        // A failure here is only logged; the storage step below still runs.
                        _logger.ErrorOrder("Error on add client to order", orderId, e, nameof(AddOrReplaceStorageData));
                    }
                }
			}

			if (Storage.GetData(orderId) == null)
            {
                Storage.AddData(new StorageData
                {
                    customer = customer,
                    balances = balances,
                    orderId = orderId,
                    authorized = authorized,
                    client = clientId
                }, true);
            }
            else
            {
                Storage.GetData(orderId).customer = customer;
                Storage.GetData(orderId).balances = balances;
                Storage.GetData(orderId).authorized = authorized;
                // On update the client is always overwritten, so a call without operations or
                // phone sets it back to Guid.Empty.
                Storage.GetData(orderId).client = clientId;
            }

            Storage.Save(orderId);
        }

        /// <summary>
        /// Runs the SMS code dialog loop and returns true only after a code is confirmed without
        /// error. With send set, a code is sent first, and a failure there ends with false.
        /// Cancelling the code dialog offers a resend; a wrong code offers another try. Declining
        /// either offer returns false.
        /// </summary>
        internal static bool ConfirmPhone(IViewManager vm, string phone, bool send = false)
        {
            string error = null;
            bool resend = false;

            if (send)
            {
                var customer_result = MindBox.ResendMobilePhoneConfirmationCode(phone, out error);
                if (!CheckError(vm, error))
                {
                    return false;
                }
                if (!CheckError(vm, customer_result))
                {
                    return false;
                }
            }

            do
            {
                // resend is cleared each round, so the loop ends after the first confirmed code.
                resend = false;
                var code = Dialog.ShowNumberDialog(vm, "Код подтверждения", "Для переотправки нажмите отмена", false);
                // A null code means the operator pressed cancel, which the dialog text ties to
                // resending.
                if (code == null)
                {
                    if (Dialog.ShowYesNoPopup(vm, "Mindbox", "Отправить код подтверждения повторно?"))
                    {
                        var customer_result = MindBox.ResendMobilePhoneConfirmationCode(phone, out error);
                        if (!CheckError(vm, error))
                        {
                            return false;
                        }
                        if (!CheckError(vm, customer_result))
                        {
                            return false;
                        }
                        // After a successful resend the loop shows the code dialog again.
                        resend = true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    var sms_confirm_result = MindBox.ConfirmPhone(phone, code, out error);
                    // When an error string is present the response is not checked, so only one
                    // popup is shown.
                    if (!CheckError(vm, error) || !CheckError(vm, sms_confirm_result))
                    {
                        if (Dialog.ShowYesNoPopup(vm, "Mindbox", "Неверный код подтверждения или ошибка при проверке. Повторить ввод?"))
                        {
                            // A retry reuses the code already sent; resend only keeps the loop
                            // going here.
                            resend = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            } while (resend);

            return true;
        }

        /// <summary>
        /// Recalculates the order and applies the result to it. A promocode error dialog and the
        /// first placeholder message appear only when a view manager is given. The calculated
        /// discount is applied per item, the stored bonus becomes a payment item, and StorageData
        /// is created with State.New if none exists. Any QR payment is adjusted to cover the rest.
        /// Errors are logged and never reach the caller.
        /// </summary>
        public static void SetPaymentTypes(IOperationService operations, Guid orderId, IViewManager vm = null)
        {
            try
            {
                var storageData = Storage.GetData(orderId);
                var order = operations.GetOrderById(orderId);
                _logger.InfoOrder($"SetPaymentTypes", order, nameof(SetPaymentTypes));

                _logger.InfoOrder("Storage data: " + (storageData == null ? "null" : JsonConvert.SerializeObject(storageData)), order, nameof(SetPaymentTypes));
                // With a view manager the promocode error dialog is on, and an unusable coupon is
                // removed from storageData.
                var response = UpdatePrecheque(storageData, order, vm != null);

                if (vm != null)
                {
                    if (response?.order?.placeholders != null)
                    {
                        var ph = response.order.placeholders.FirstOrDefault();

                        // Only the first content message of the first placeholder is shown.
                        var message = ph?.content?.FirstOrDefault()?.message;
                        if (message != null)
                        {
                            vm.ShowOkPopup("Mindbox", message);
                        }
                    }
                }

                // The sum of promotions of type "mindbox" with type "discount" over all response
                // lines. For example, lines with 50 and 30 give 80. A null response gives null, so
                // the check below is false and SetDiscount is skipped. A response with no such
                // promotions gives 0, which clears the discount.
                decimal? discountSum = response == null ? (decimal?)null : response.order?.lines.Sum(x => x.appliedPromotions?.Where(y => y.promotion.type == "mindbox" && y.type == "discount")?.Sum(a => a.amount) ?? 0) ?? 0;
                decimal bonus = storageData?.withdraw == true ? storageData.withdrawamount : 0;

                if (discountSum >= 0)
                {
                    // Each lineId is cut at '_' so that a "_free" line maps back to its modifier's
                    // Guid. Entries are then grouped and summed per Guid. For example, "G" with 10
                    // and "G_free" with 0 become (G, 10). With no lines the list is empty.
                    SetDiscount(discountSum.Value, PluginContext.Operations.GetOrderById(orderId), operations, response?.order?.lines?.Select(x => (Guid.Parse(x.lineId.Split('_')[0]), x.appliedPromotions?.Where(y => y.promotion.type == "mindbox" && y.type == "discount")?.Sum(a => a.amount) ?? 0)).GroupBy(x => x.Item1).Select(x => (x.Key, x.Sum(a => a.Item2))).ToList() ?? new List<(Guid, decimal)>());
                }
                // withdrawamount is used only when withdraw is set. A bonus of 0 deletes an
                // existing bonus payment item, or does nothing when there is none.
                if (bonus >= 0)
                {
                    SetType(MindBoxPlugin.BonusType, order.Id, bonus, bonus, bonus, operations);
                }

                // With no stored data, a record with no customer and State.New is kept along with
                // this response.
                if (storageData == null)
                {
                    //Pre blockage for the promotion to take effect
                    Storage.AddData(new StorageData
                    {
                        customer = null,
                        orderId = orderId,
                        response = response,
                        state = State.New
                    }, true);
                }

                // The order is fetched again because the steps above may have changed its
                // payments.
                if (MindBoxPlugin.CPQRPaymentType is IPaymentType cpqrPaymentType)
                {
                    //Если оплата qr
                    order = PluginContext.Operations.GetOrderById(orderId);

                    if (order.Payments.FirstOrDefault(x => x.Type.Id == cpqrPaymentType.Id) != null)
                    {
                        // The QR payment is set to whatever the other payments leave unpaid. For
                        // example, ResultSum 1000 and a bonus payment of 200 give 800, allowed
                        // between 0 and ResultSum.
                        var sum = order.ResultSum - order.Payments.Where(x => x.Type.Id != cpqrPaymentType.Id).Sum(x => x.Sum);
                        SetType(cpqrPaymentType, order.Id, sum, 0, order.ResultSum, operations);
                    }
                }
            }
            catch(Exception e)
            {
                _logger.ErrorOrder("Error on set payment types", orderId, e, nameof(SetPaymentTypes));
            }
        }

        /// <summary>
        /// A variant that takes the bonus payment type and a discount type as arguments and logs
        /// through PluginContext.Log. It differs from the overload above in three ways. A null
        /// response gives a discount of 0, so SetType still runs and clears the discount. Line ids
        /// are parsed whole as Guids, and exceptions are logged as plain text.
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
                decimal discount = response?.order?.lines.Sum(x => x.appliedPromotions?.Where(y => y.promotion.type == "mindbox" && y.type == "discount")?.Sum(a => a.amount) ?? 0) ?? 0;
                decimal withdraw = data?.withdraw == true ? data.withdrawamount : 0;
                if (discount >= 0) {
                    // The per-line list keeps one entry per response line, without grouping.
                    SetType(discountType, order.Id, discount, discount, discount, operations, response?.order?.lines?.Select(x => (Guid.Parse(x.lineId), x.appliedPromotions?.Where(y => y.promotion.type == "mindbox" && y.type == "discount")?.Sum(a => a.amount) ?? 0))?.ToList());
                }
                if (withdraw >= 0) {
                    SetType(bonusType, order.Id, withdraw, withdraw, withdraw, operations);
                }

                if (data == null) {
                    // The new record is added without the second argument used in the first
                    // overload.
                    Storage.AddData(new StorageData {
                        customer = null,
                        orderId = orderId,
                        response = response,
                        state = State.New
                    });
                }
                // Reference loop handling is set to ignore, so cyclic references in the payment
                // objects do not stop serialization.
                PluginContext.Log.Info(JsonConvert.SerializeObject(PluginContext.Operations.GetOrderById(orderId).Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            } catch (Exception ex) {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Passes only the sum, the freshly fetched order and the per-item list on to SetDiscount.
        /// SetDiscount works with MindBoxPlugin.DiscountType, not with the discountType argument,
        /// and min and max are not used.
        /// </summary>
        private static void SetType(IDiscountType discountType, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, List<(Guid, decimal)> itemsIdWithSum) {
            SetDiscount(sum, PluginContext.Operations.GetOrderById(orderId), operations, itemsIdWithSum);
        }

        /// <summary>
        /// Brings the plugin discount on the order to discount_sum and spreads it over items. A
        /// discount of the plugin type with exactly this sum is left alone, and closed orders are
        /// skipped. Otherwise the existing plugin discount is cleared and, when the sum is
        /// positive, a flexible discount is added and divided among items. For example, 80 present
        /// and 80 requested returns early; 80 present and 100 requested clears and adds 100; 0
        /// requested only clears.
        /// </summary>
        public static void SetDiscount(decimal discount_sum, IOrder order, IOperationService os, List<(Guid itemId, decimal sum)> itemsIdWithSum)
        {
            _logger.InfoOrder($"Applied discounts: {JsonConvert.SerializeObject(order.AppliedDiscounts, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", order, nameof(SetDiscount));
            _logger.InfoOrder($"Items with discounts: {JsonConvert.SerializeObject(itemsIdWithSum)}", order, nameof(SetDiscount));
            // A positive discount on an order with braratroCard info first freezes its fixed braratroCard
            // discounts.
            if (discount_sum > 0)
            {
                // This step runs before the early returns below, so it happens even when the
                // discount itself is left unchanged.
                var o = PluginContext.Operations.TryGetOrderById(order.Id);
                if (o?.BraratroCard51Info != null)
                {
                    _logger.InfoOrder("Order has fixed braratroCard discounts. Freeze recalculation.", order, nameof(SetDiscount));
                    os.SetOrderHasFixedBraratroCardDiscounts(true, o, CredentialsHelper.GetCredentials(os));
                }
            }

            // A match needs both the plugin's discount type and an exact sum.
            var discountType = order.AppliedDiscounts.FirstOrDefault(x => x.Discount.DiscountType.Id == MindBoxPlugin.DiscountType?.Id && x.DiscountSum == discount_sum);

            if (discountType != null)
            {
                _logger.InfoOrder($"Discount '{MindBoxPlugin.DiscountType?.Name}' is already present in order with sum {discountType.DiscountSum}", order, nameof(SetDiscount));
                return;
            }

            if (order.Status == OrderStatus.Closed)
            {
                _logger.InfoOrder($"Skip set discount, order status {order.Status}", order, nameof(SetDiscount));
                return;
            }

            // Clearing first leaves at most one plugin discount on the order before the new one is
            // added.
            ClearDiscount(os, order);

            _logger.InfoOrder($"SetDiscount '" + MindBoxPlugin.DiscountType?.Name + "' on sum: " + discount_sum, order, nameof(SetDiscount));

            try
            {
                if (discount_sum > 0)
                {
                    // Each operation gets a freshly fetched order rather than the order parameter.
                    os.AddFlexibleSumDiscount(discount_sum, MindBoxPlugin.DiscountType, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(os));

                    // Only items with a positive share are passed, so items left at 0 get no part
                    // of the discount.
                    os.ChangeSelectiveDiscount(
                        itemsIdWithSum.Where(x => x.sum > 0).ToList(),
                        PluginContext.Operations.GetOrderById(order.Id),
                        MindBoxPlugin.DiscountType,
                        CredentialsHelper.GetCredentials(os)
                        );
                }
            }
            catch (EntityUsingException e)
            {
                // Failures are logged and not rethrown, so the caller goes on to set payment types
                // even if the discount was not applied.
                _logger.ErrorOrder("Entity is using on set discount", order, e, nameof(SetDiscount));
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on set discount", order, e, nameof(SetDiscount));
            }
        }

        /// <summary>
        /// Removes one plugin discount from the order, taking an applied discount item before a
        /// plain order discount. Closed and deleted orders are skipped, and errors are only logged.
        /// </summary>
        internal static void ClearDiscount(IOperationService os, IOrder order)
        {
            try
            {
                // The caller's order snapshot is replaced by a fresh fetch before the status
                // check.
                order = PluginContext.Operations.GetOrderById(order.Id);
                if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                {
                    _logger.InfoOrder($"Skip clear discount, order status {order.Status}", order, nameof(ClearDiscount));
                    return;
                }
                _logger.InfoOrder($"ClearDiscount", order, nameof(ClearDiscount));
                if (order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == MindBoxPlugin.DiscountType.Id)?.Discount is IDiscountItem discount)
                {
                    os.DeleteDiscount(discount, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(os));
                }
                else if (order.Discounts.FirstOrDefault(a => a.DiscountType.Id == MindBoxPlugin.DiscountType.Id) != null)
                {
                    os.DeleteDiscount(order.Discounts.FirstOrDefault(a => a.DiscountType.Id == MindBoxPlugin.DiscountType.Id), PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(os));
                }
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on clear discount", order, e, nameof(ClearDiscount));
            }
        }

        /// <summary>
        /// Returns true for a null or empty error. Otherwise it shows the error in a popup and
        /// returns false.
        /// </summary>
        public static bool CheckError(IViewManager vm, string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                Dialog.ShowOkPopup(vm, "Ошибка", error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false, after a popup, when the status is not "Success". It also returns false
        /// for an SMS response with an incorrect code and for a customer response whose customer
        /// was not found. The last two popups show the status text, which is "Success" at that
        /// point.
        /// </summary>
        public static bool CheckError(IViewManager vm, BaseResponse response)
        {
            if (response.status != "Success")
            {
                Dialog.ShowOkPopup(vm, "Ошибка", response.status);
                return false;
            }

            if (response is SmsConfirmResponse smsConfirmResponse)
            {
                if (smsConfirmResponse.smsConfirmation?.processingStatus == "IncorrectConfirmationCode")
                {
                    Dialog.ShowOkPopup(vm, "Неверный код", response.status);
                    return false;
                }
            }

            if (response is CustomerResponse customerResponse)
            {
                if (customerResponse.customer?.processingStatus == "NotFound")
                {
                    Dialog.ShowOkPopup(vm, "Не найден клиент", response.status);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Makes the order's payment item of the given type hold sum within the min to max range.
        /// An existing item is deleted when sum is 0 and changed otherwise. A missing item is added
        /// only for a non-zero sum. For example, no item and a sum of 0 opens an edit session that
        /// is never submitted.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();
            // Only the first payment of the type is touched.
            var item = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (item != null)
            {
                if (sum == 0)
                {
                    _logger.InfoOrder("Delete type " + item?.Type.Name, order, nameof(SetType));
                    session.DeletePaymentItem(item, order);
                }
                else
                {
                    _logger.InfoOrder("Change type " + item?.Type.Name, order, nameof(SetType));
                    session.ChangePaymentItemSum(sum, min, max, item, order);
                }
                operations.SubmitChanges(session, CredentialsHelper.GetCredentials(operations));
            }
            else if(sum != 0)
            {
                _logger.InfoOrder("add type " + type.Name, order, nameof(SetType));
                // The item is added and its sum range set in the same session, then both are
                // submitted with one SubmitChanges.
                var new_payitem = session.AddPaymentItem(sum, null, type, order, null, null);
                session.ChangePaymentItemSum(sum, min, max, new_payitem, order);
                operations.SubmitChanges(session, CredentialsHelper.GetCredentials(operations));
            }
        }

        /// <summary>
        /// Maps a coupon status from the calculation response to the message shown to the operator.
        /// For example, "Used" gives the already-used text, while null or any unlisted status gives
        /// the unknown-error text.
        /// </summary>
        public static string GetError(string status)
        {
            switch (status)
            {
                case "NotFound":
                    {
                        return "Промокод не найден";
                    }
                case "NotIssued":
                    {
                        return "Промокод не выдан";
                    }
                case "Used":
                    {
                        return "Промокод уже использован";
                    }
                case "YetNotActive":
                    {
                        return "Срок действия промокода ещё не наступи";
                    }
                case "AlreadyNotActive":
                    {
                        return "Срок действия промокода истёк";
                    }
                case "Blocked":
                    {
                        return "Промокод заблокирован";
                    }
                case "CanNotBeUsedForCurrentOrder":
                    {
                        return "Промокод не подходит для этого заказ";
                    }
                case "Unavailable":
                    {
                        return "Использование промокодов временно недоступно";
                    }
                default:
                    {
                        return "Неизвестная ошибка";
                    }
            }
        }
    }
}
