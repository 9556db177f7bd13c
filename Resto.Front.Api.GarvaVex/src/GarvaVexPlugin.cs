/*
 * Connects the loyalty service to the front. At start-up the plug-in object registers a cheque
 * processor and two payment systems, and it keeps those registrations until Dispose. Each payment
 * system is a thin adapter that forwards the front's payment callbacks to CloudPayments. The
 * silent variants, payment deletion and returns without an order do nothing. Static helpers let
 * other code rewrite the service discount on an order and look up a payment of a given type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.GarvaVex.Logger;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.GarvaVex
{
    /// <summary>
    /// Registers the cheque processor and the two payment systems: bonuses (page 0) and
    /// promocode (page 1).
    /// </summary>
    public sealed class GarvaVexPlugin : IFrontPlugin
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GarvaVexPlugin));
        /// <summary>
        /// Registrations are pushed in order and popped in reverse, so Dispose releases the last
        /// registration first.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public GarvaVexPlugin()
        {
            try
            {
                // If any registration throws, the ones already pushed stay in the stack and are
                // still released by Dispose. Later steps, including the UI thread start, are
                // skipped.
                subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(new GarvaVexPaymentProcessor("GarvaVexBonus", 0)));
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(new GarvaVexPaymentProcessor("GarvaVexPromocode", 1)));
                InitializeUiDispatcher();
            }
            catch (Exception ex)
            {
                // The error is only logged, so the plug-in still loads with whatever was
                // registered before the failure.
                _logger.SignedError("Error on start", ex);
            }
        }

        public void Dispose()
        {
            // Popping empties the stack, so a second Dispose call does nothing.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }

        /// <summary>
        /// CloudPayments and MessageHelper show their windows through Application.Current.Dispatcher.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            // WPF allows only one Application per AppDomain, so an existing one is reused and its
            // dispatcher serves the windows.
            if (Application.Current != null)
                return;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var thread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the dispatcher running when no window is open, so
                    // closing a dialog does not end this thread.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    // Startup is raised from inside Run, so the signal means the dispatcher loop
                    // has begun.
                    app.Startup += (s, e) => uiThreadStartedSignal.Set();
                    app.Run();
                });
                // WPF requires its UI thread to be STA.
                thread.SetApartmentState(ApartmentState.STA);
                // As a background thread it does not keep the process alive at exit.
                thread.IsBackground = true;
                thread.Start();
                // Blocks the constructor until the dispatcher runs, so the first window shown
                // after start-up already has a dispatcher.
                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Replaces the order's discount of the given type by one of sum spread over the given
        /// items; a zero sum only removes it.
        /// </summary>
        public static void SetDiscount(IDiscountType type, decimal sum, Guid orderId, IOperationService operations, List<(Guid, decimal)> itemsIdWithSum)
        {
            // With no discount type, the attempt is logged and the order is left unchanged.
            if (type == null)
            {
                _logger.SignedInfo($"Order '{orderId}'. Discount type is null", nameof(SetDiscount));
                return;
            }
            try
            {
                _logger.SignedInfo($"Type {type.Name} order {orderId} sum {sum}", nameof(SetDiscount));
                var order = PluginContext.Operations.GetOrderById(orderId);
                // Matches by type Id, and only the first discount of that type that is found gets
                // deleted.
                var discount = order.Discounts.FirstOrDefault(a => a.DiscountType.Id == type.Id);
                if (discount != null)
                    operations.DeleteDiscount(discount, order, operations.AuthenticateByPin("00000000"));
                // A zero sum ends after the deletion. For example, sum 0 just clears the discount,
                // while sum 150 deletes it and adds 150 back.
                if (sum != decimal.Zero)
                {
                    // Each call reads the order again instead of reusing the one read above, which
                    // was taken before the deletion. Every change is authenticated with the same
                    // fixed PIN.
                    operations.AddFlexibleSumDiscount(sum, type, PluginContext.Operations.GetOrderById(orderId), operations.AuthenticateByPin("00000000"));
                    // Limits the new discount to the listed items; each pair is an item Id with
                    // its share of the sum, passed through unchanged.
                    operations.ChangeSelectiveDiscount(itemsIdWithSum, PluginContext.Operations.GetOrderById(orderId), type, operations.AuthenticateByPin("00000000"));
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed. If adding fails after the deletion, the
                // order is left with no discount of this type.
                _logger.SignedError($"Error on set discount. Order '{orderId}'", ex, nameof(SetDiscount));
            }
        }

        public static IPaymentItem FoundPaymentTypeInOrder(IPaymentType type, IOrder order)
        {
            // Returns the first payment whose type Id matches, or null if the order has none.
            return order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
        }
    }

    /// <summary>
    /// One payment system of the plug-in; page is the BonusWindow tab it stands for.
    /// </summary>
    sealed class GarvaVexPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Set to 0 or 1 by GarvaVexPlugin. Only CollectData and OnPaymentAdded pass it on to
        /// CloudPayments.
        /// </summary>
        private readonly int page;

        public GarvaVexPaymentProcessor(string key, int page)
        {
            // The key also serves as the display name.
            PaymentSystemKey = key;
            PaymentSystemName = key;
            this.page = page;
        }

        public string PaymentSystemKey { get; }

        public string PaymentSystemName { get; }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always false, so this payment system never reports that it can pay silently.
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            CloudPayments.CollectData(orderId, paymentTypeId, cashier, printer, viewManager, context, page);
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Only the order's Id goes to CloudPayments; operationService and the page are not
            // passed.
            CloudPayments.Pay(sum, order.Id, paymentItem, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            CloudPayments.OnPaymentAdded(order, paymentItem, cashier, operationService, printer, viewManager, context, page);
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return CloudPayments.OnPreliminaryPaymentEditing(order, paymentItem, cashier, operationService, printer, viewManager, context);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Returns and emergency cancels carry no page, and CloudPayments gets the payment type
            // Id instead.
            CloudPayments.ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            CloudPayments.EmergencyCancelPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }
    }
}
