/*
 * Holds the plugin's shared static state and helpers: fixed strings, storage contexts assigned
 * from inside the assembly, and payment and order type lists built from settings.
 * InitializeCollection parses the PaymentTypes and OrderTypes settings through FillTypes into
 * PaymentMethod and OrderTypes. RecalculateVoucherSum keeps a single external payment of the
 * discount processor's payment type equal to the total of the vouchers recorded in TallavanStorage
 * for an order. PrepareBasket turns an order's non-deleted lines into the basket of a voucher
 * redemption request. TallavanStorage must be assigned before RecalculateVoucherSum runs, because
 * it is read without a null check.
 */
using Resto.Front.Api.VelreNex.PaymentProcessors;
using Resto.Front.Api.VelreNex.Properties;
using Resto.Front.Api.VelreNex.Sql;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Resto.Front.Api.VelreNex
{
    /// <summary>
    ///     Вспомогательное статическое API.
    /// </summary>
    static class PluginHelpers
    {
        /// <summary>
        ///     Изображение кнопки плагина.
        /// </summary>
        public static string TallavanButtonImage
        {
            get
            {
                return
                    @"F1 M240,300z M0,0z M220,1046C220,1044 242,1005 268,959 295,913 379,767 455,635 631,329 660,280 668,280 672,280 680,290 686,303 692,315 741,402 795,495 978,810 1110,1041 1110,1045 1110,1048 1086,1050 1058,1050L1005,1050 944,942C759,617 667,460 661,460 657,460 578,593 484,755L315,1049 268,1050C241,1050,220,1048,220,1046zM240,300z M0,0z M1454,1041C1437,1030 1418,1007 1411,989 1394,939 1396,369 1414,326 1442,259 1438,260 1808,260 2017,260 2148,264 2161,270 2207,295 2210,318 2210,666L2210,992 2176,1026 2142,1060 1813,1060C1508,1060,1483,1059,1454,1041z M240,300z M0,0z M1760,1805L1760,1450 1625,1450 1490,1450 1490,1405 1490,1360 1811,1360 2131,1360 2128,1403 2125,1445 1993,1448 1860,1451 1860,1805 1860,2160 1810,2160 1760,2160 1760,1805z M240,300z M0,0z M324,2160C312,2156 293,2139 281,2124 261,2098 260,2089 260,1764 260,1546 264,1423 271,1407 296,1352 310,1350 665,1350 977,1350 994,1351 1025,1370 1043,1381 1063,1405 1069,1422 1076,1442 1080,1566 1080,1765 1080,2073 1080,2077 1057,2111 1018,2169 1015,2170 665,2169 489,2169 335,2165 324,2160z";
            }
        }

        /// <summary>
        ///     Имя плагина.
        /// </summary>
        public static string PluginName
        {
            get { return "Resto.Front.Api.VelreNex"; }
        }

        public static string FrontName
        {
            get { return "Tallavan Loyality"; }
        }

        /// <summary>
        ///     Версия плагина.
        /// </summary>
        public static string VersionDB
        {
            get { return "001.9"; }
        }

        /// <summary>
        ///     Доступ к мастер-хранилищу базы данных плагина.
        /// </summary>
        public static TallavanContext TallavanStorage
        {
            // Only code in this assembly can assign it; it stays null until then.
            get;
            internal set;
        }

        /// <summary>
        ///     Коллекция доступных типов оплаты для заказа/предварительной оплаты.
        /// </summary>
        public static List<Types<EnumPaymentMethods>> PaymentMethod
        {
            // Null until InitializeCollection assigns it.
            get;
            set;
        }

        /// <summary>
        ///     Коллекция доступных типов заказов.
        /// </summary>
        public static List<Types<EnumOrderTypes>> OrderTypes
        {
            get;
            set;
        }

        /// <summary>
        ///     Доступ к мастер-хранилищу очереди эквайринга.
        /// </summary>
        public static QueueContext QueueStorage
        {
            // Only code in this assembly can assign it; it stays null until then.
            get;
            internal set;
        }

        /// <summary>
        ///     Тип оплаты по умолчанию.
        /// </summary>
        public static EnumPaymentMethods DefaultPaymentMethod
        {
            // The setting text is converted to the enum, and Other is the fallback passed for text
            // that does not convert.
            get { return Settings.Default.PaymentTypesDefault.ToEnum(EnumPaymentMethods.Other); }
        }

        /// <summary>
        ///     Тип заказа по умолчанию.
        /// </summary>
        public static EnumOrderTypes DefaultOrderTypes
        {
            // Same conversion as DefaultPaymentMethod, with InStore as the fallback.
            get { return Settings.Default.OrderTypesDefault.ToEnum(EnumOrderTypes.InStore); }
        }

        /// <summary>
        ///     Заполняет коллекцию типов оплат/предварительной оплаты.
        /// </summary>
        /// <param name="collection">Настройка плагина с именами типов операций.</param>
        /// <param name="defaultId">
        ///     Тип данных по умолчанию, если определить идентификацию с указанным именем не
        ///     получится.
        /// </param>
        /// <typeparam name="TEnum">Тип данных.</typeparam>
        private static List<Types<TEnum>> FillTypes<TEnum>(StringCollection collection, TEnum defaultId)
        {
            // Each setting line is read as "Name" or "Name,Id". For example, "Card, Bank" gives
            // Name "Card" with Id converted from "Bank", and "Cash" gives Name "Cash" with
            // defaultId. A line with two or more commas, such as "A,B,C", adds nothing.
            List<Types<TEnum>> items = new List<Types<TEnum>>();

            foreach (string s in collection.Cast<string>().ToList())
            {
                string[] split = s.Split(',');

                if (split.Length == 0)
                {
                    continue;
                }

                // Names are trimmed and compared case-sensitively, and the first line with a given
                // name wins. A later "Card,Other" is ignored once "Card" is present.
                if (items.FirstOrDefault(n => n.Name.Equals(split[0].Trim())) == null)
                {
                    if (split.Length == 2)
                    {
                        // An Id text that cannot be converted falls back to defaultId, so a bad Id
                        // still adds the name.
                        TEnum id = split[1].Trim().ToEnum(defaultId);
                        items.Add(new Types<TEnum>() { Id = id, Name = split[0].Trim() });
                    }
                    else if (split.Length == 1)
                    {
                        items.Add(new Types<TEnum>() { Id = defaultId, Name = split[0].Trim() });
                    }
                }
            }

            return items;
        }

        /// <summary>
        ///     Пересчитывает и корректирует итоговую суммы ваучеров в заказе.
        /// </summary>
        /// <param name="orderId">Идентификатор заказа.</param>
        /// <param name="os">Сервис для выполнения манипуляций над заказом.</param>
        public static void RecalculateVoucherSum(Guid orderId, IOperationService os)
        {
            // Adds up VoucherSum over every voucher stored for the order, and a null result counts
            // as 0. For example, vouchers of 150 and 50 give 200.
            decimal sumPayment = TallavanStorage.GetAllVouchersInOrder(orderId)?.Sum(sm => sm.VoucherSum) ?? 0m;

            var currentOrder = os.GetOrderById(orderId);
            // The voucher payment is identified only by the payment type Id of
            // TallavanDiscountProcessor, so at most the first matching payment is managed.
            var operation = currentOrder.Payments.FirstOrDefault(pd =>
                pd.Type.Id == TallavanDiscountProcessor.paymentType.Id);

            // A positive total makes sure the payment exists and carries the total. A zero or
            // negative total removes the payment if it is there.
            if (sumPayment > 0)
            {
                if (operation == null)
                {
                    // The order is fetched again for each call instead of reusing currentOrder, so
                    // each operation gets the order as it stands after the previous one.
                    operation = os.AddExternalPaymentItem(sumPayment, false, null,  null , TallavanDiscountProcessor.paymentType,
                        os.GetOrderById(orderId), os.GetCredentials());
                }

                // The same total is passed for all three sum arguments, so a new payment and an
                // existing one both end at sumPayment, for example 200.
                os.ChangePaymentItemSum(sumPayment, sumPayment, sumPayment, operation, os.GetOrderById(orderId),
                    os.GetCredentials());
            }
            else
            {
                if (operation != null)
                {
                    // Once every voucher is removed from storage, the earlier payment is dropped,
                    // so no voucher payment stays on the order.
                    os.DeleteExternalPaymentItem(operation, os.GetOrderById(orderId), os.GetCredentials());
                }
            }
        }

        /// <summary>
        ///     Заполняет пользовательские коллекции.
        /// </summary>
        public static void InitializeCollection()
        {
            // Settings lines whose Id cannot be converted map to Other for payments and InStore
            // for orders.
            var paymentCollection = FillTypes(Settings.Default.PaymentTypes, EnumPaymentMethods.Other);
            var orderCollection = FillTypes(Settings.Default.OrderTypes, EnumOrderTypes.InStore);

            // Copies into new lists and replaces the properties as a whole, so calling this again
            // rebuilds them from the current settings.
            PaymentMethod = new List<Types<EnumPaymentMethods>>(paymentCollection);
            OrderTypes = new List<Types<EnumOrderTypes>>(orderCollection);
        }
        
        internal static ApiBasketRedeemBenefitRequest PrepareBasket(Guid orderId, string voucher, long? CtcId = null, string LocationId = null)
        {
            // Reads the order through PluginContext.Operations instead of a passed service, so the
            // request reflects the order as it is now.
            var order = PluginContext.Operations.GetOrderById(orderId);
            var req = new ApiBasketRedeemBenefitRequest() {VoucherCode = voucher, CustomerId = CtcId};
            // OrderId is the current Unix time in seconds, not the order's Guid. Two baskets
            // prepared in the same second get the same value.
            req.Basket = new Basket() { LocationId = LocationId, OrderDate = order.OpenTime, SourceId = "braratro", OrderId = DateTimeOffset.Now.ToUnixTimeSeconds() };
            req.Basket.BasketItems = new List<BasketItem>();
            List<BasketItem> items = new List<BasketItem>();

            // Deleted lines are skipped. The type checks that follow are separate ifs, each adding
            // its own rows, and every row carries the same CustomerId.
            foreach (var item in order.Items.Where(del => !del.Deleted))
            {
                // Product rows use the line's result sum and amount, followed by one row for each
                // non-deleted assigned modifier.
                if (item is IOrderProductItem product)
                {
                    items.Add(new BasketItem()
                    {
                        CustomerId = CtcId,
                        Name = product.Product.Name,
                        ProductCode = product.Product.Number,
                        TotalAmount = product.ResultSum,
                        Quantity = product.Amount
                    });
                    foreach (var modifier in product.AssignedModifiers?.Where(m => !m.Deleted))
                    {
                        items.Add(new BasketItem()
                        {
                            CustomerId = CtcId,
                            Name = modifier.Product.Name,
                            ProductCode = modifier.Product.Number,
                            TotalAmount = modifier.ResultSum,
                            Quantity = modifier.Amount
                        });
                    }
                }

                // Service rows always have quantity 1 whatever the line holds.
                if (item is IOrderServiceItem service)
                {
                    items.Add(new BasketItem()
                    {
                        CustomerId = CtcId,
                        Name = service.Service.Name,
                        ProductCode = service.Service.Number,
                        TotalAmount = service.ResultSum,
                        Quantity = 1m
                    });
                }

                if (item is IOrderCompoundItem compoundItem)
                {
                    // A compound item with only a primary component is sent with quantity 1.
                    // When both components (halves) are present, each is sent with quantity 0.5.
                    decimal size = compoundItem.SecondaryComponent == null ? 1m : 0.5m;
                    if (compoundItem.PrimaryComponent != null)
                    {
                        var primary = compoundItem.PrimaryComponent;
                        items.Add(new BasketItem()
                        {
                            CustomerId = CtcId,
                            Name = primary.Product.Name,
                            ProductCode = primary.Product.Number,
                            TotalAmount = primary.ResultSum,
                            Quantity = size
                        });
                        // Common modifiers are listed once, after the primary component. They are
                        // added only when a primary component exists.
                        foreach (var modifier in compoundItem.CommonModifiers?.Where(m => !m.Deleted))
                        {
                            items.Add(new BasketItem()
                            {
                                CustomerId = CtcId,
                                Name = modifier.Product.Name,
                                ProductCode = modifier.Product.Number,
                                TotalAmount = modifier.ResultSum,
                                Quantity = modifier.Amount
                            });
                        }

                        foreach (var modifier in primary.Modifiers?.Where(m => !m.Deleted))
                        {
                            items.Add(new BasketItem()
                            {
                                CustomerId = CtcId,
                                Name = modifier.Product.Name,
                                ProductCode = modifier.Product.Number,
                                TotalAmount = modifier.ResultSum,
                                Quantity = modifier.Amount
                            });
                        }
                    }

                    // For a half-and-half item, the secondary half is sent with quantity 0.5 next
                    // to the primary half, each followed by its own modifier rows.
                    if (compoundItem.SecondaryComponent != null)
                    {
                        var secondary = compoundItem.SecondaryComponent;
                        items.Add(new BasketItem()
                        {
                            CustomerId = CtcId,
                            Name = secondary.Product.Name,
                            ProductCode = secondary.Product.Number,
                            TotalAmount = secondary.ResultSum,
                            Quantity = size
                        });
                        foreach (var modifier in secondary.Modifiers?.Where(m => !m.Deleted))
                        {
                            items.Add(new BasketItem()
                            {
                                CustomerId = CtcId,
                                Name = modifier.Product.Name,
                                ProductCode = modifier.Product.Number,
                                TotalAmount = modifier.ResultSum,
                                Quantity = modifier.Amount
                            });
                        }
                    }
                }
            }

            req.Basket.BasketItems = items;
            return req;
        }
    }
}
