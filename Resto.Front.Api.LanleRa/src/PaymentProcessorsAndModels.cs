/*
 * Holds the data contracts for the loyalty service and for per-order state, plus the two payment
 * systems built on them. The bonus processor reads the order's GarvoliaData from Storage and looks
 * the client up through Service.Helper.FindClient when no client is stored. In OnPaymentAdded it
 * lets the cashier choose payments on a PaymentScreen. Its Payment step turns the chosen payments
 * into the payment item's sum, records them in Storage and submits the purchase with the stored
 * clients and benefits. The discount processor refuses CollectData and leaves every other handler
 * empty or constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.LanleRa.Model;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.Extensions;

namespace Resto.Front.Api.LanleRa
{
    /// <summary>
    /// Balance split into monetary and nonMonetary ints; every DataMember sets EmitDefaultValue to
    /// true, so zero values are still written when serialized.
    /// </summary>
    [Serializable, DataContract]
    public class Balance
    {
        [DataMember(EmitDefaultValue = true)]
        public int monetary { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public int nonMonetary { get; set; }
    }

    /// <summary>
    /// Same two fields and the same contract as Balance, kept as a separate type.
    /// </summary>
    [Serializable, DataContract]
    public class Balance2
    {
        [DataMember(EmitDefaultValue = true)]
        public int monetary { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public int nonMonetary { get; set; }
    }

    /// <summary>
    /// Error described by a code string and a message string.
    /// </summary>
    [Serializable, DataContract]
    public class Error
    {
        [DataMember(EmitDefaultValue = true)]
        public string code { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string message { get; set; }
    }

    /// <summary>
    /// Asset record: identifiers, display text, status, image, an optional validity window where
    /// either bound may be null, and a redeemable flag carried together with a NotRedeemableCause.
    /// </summary>
    [Serializable, DataContract]
    public class Asset
    {
        [DataMember(EmitDefaultValue = true)]
        public string code { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string key { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string name { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string description { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string status { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string image { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public DateTime? validFrom { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public DateTime? validUntil { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public bool redeemable { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public NotRedeemableCause nonRedeemableCause { get; set; }
    }

    /// <summary>
    /// Per-order state returned by Storage.GetData(orderId). The flags processed and canceled are
    /// nullable, so a stored false differs from one never set. Payment sets canceled to false after
    /// a successful submit and processed to false when the submit throws. The clients list feeds
    /// the PaymentScreen and the request's customers, and benefits feeds the deals and redeemed
    /// assets.
    /// </summary>
    [Serializable, DataContract]
    public class GarvoliaData
    {
        [DataMember(EmitDefaultValue = true)]
        public Guid orderId { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public bool? processed { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public List<Membership> clients { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public List<string> codes { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public List<string> giftCodes { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public GetBenefitsResponse benefits { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public List<PaymentResponse> payments { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public SumbitPurchaseResponse response { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public bool? canceled { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public SubmitPurchaseRequest request { get; set; }
    }

    /// <summary>
    /// Pairs a Balance with a usedByPayment flag.
    /// </summary>
    [Serializable, DataContract]
    public class PointsBalance
    {
        [DataMember(EmitDefaultValue = true)]
        public bool usedByPayment { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public Balance balance { get; set; }
    }

	/// <summary>
	/// Payment system "Garvolia Bonus": after the payment item is added, OnPaymentAdded uses a
	/// PaymentScreen to decide whether the item is removed or resized to the chosen bonus payments.
	/// The return and cancel handlers have empty bodies.
	/// </summary>
	[Serializable]
	sealed class GarvoliaBonusPaymentProcessor : IPaymentProcessor
	{
        /// <summary>
        /// Read from the settings on each access. Every DeletePaymentItem and ChangePaymentItemSum
        /// call in this class authenticates with this PIN, not with the cashier passed in.
        /// </summary>
        static string Pin => Services.Cfg.SettingsService.DefaultPin;

        public void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager,
            IPaymentDataContext context)
        {
            PluginContext.Log.StartMethod();
            GarvoliaData data = Storage.GetData(orderId);
            // A stored record with a null or empty client list counts as missing, so the client is
            // looked up again from the order.
            if(data == null || data.clients == null || data.clients.Count == 0)
            {
                data = Service.Helper.FindClient(PluginContext.Operations.GetOrderById(orderId));
            }
            
            // Null after the lookup means no client was found; throwing here refuses the payment.
            if(data == null)
            {
                throw new Exceptions.PaymentActionFailedException("Operation canceled", false);
            }
            PluginContext.Log.FinishMethod();
        }

		public void Pay(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale,
            Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
		{
            PluginContext.Log.StartMethod();
            // A PaymentActionFailedException passes through unchanged; any other exception is
            // logged and rewrapped with its message, so only PaymentActionFailedException leaves
            // this method.
            try
            {
                PluginContext.Log.DebugInfo("Pay");
                GarvoliaData data = Storage.GetData(order.Id);
            }
            catch (Exceptions.PaymentActionFailedException e)
            {
                PluginContext.Log.DebugError(e);
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.DebugError(e);
                throw new Exceptions.PaymentActionFailedException(e.Message, false);
            }

            PluginContext.Log.FinishMethod();
		}

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale,
            Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier,
            IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public string PaymentSystemKey
        {
            get { return paymentSystemKey; }
        }

        public string PaymentSystemName
        {
            get { return paymentSystemName; }
        }

        const string paymentSystemKey = "Garvolia Bonus";
        const string paymentSystemName = "Garvolia Bonus";

        public bool OnPreliminaryPaymentEditing(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager,
            IPaymentDataContext context)
        {
            return false;
        }

        public void OnPaymentAdded(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager,
            IPaymentDataContext context)
        {
            PluginContext.Log.StartMethod();
            try
            {
                GarvoliaData data = Storage.GetData(order.Id);
                StateType state = StateType.Close;
                List<PaymentResponse> response = new List<PaymentResponse>();
                // The screen is a WPF window, so it is built and shown on the application's UI
                // thread. Dispatcher.Invoke waits for the delegate to finish, so state and
                // response are filled in by the time they are read below.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    PaymentScreen paymentScreen = new PaymentScreen(data.clients, PluginContext.Operations.GetOrderById(order.Id), viewManager);
                    // If the screen's State is already Payment right after construction, the
                    // dialog is not shown and its current Payments are used as they are.
                    if (paymentScreen.State != StateType.Payment)
                    {
                        paymentScreen.ShowDialog();
                    }
                    state = paymentScreen.State;
                    // Payments flagged skip are dropped, so only the rest count toward the item's
                    // sum and get stored.
                    response = paymentScreen.Payments.Where(a => !a.skip).ToList();
                });
                PluginContext.Log.DebugInfo("state is ", state);
                // Close removes the payment item, and Payment resizes and submits it; any other
                // state leaves the item untouched.
                switch (state)
                {
                    case StateType.Close:
                        operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(Pin));
                        break;
                    case StateType.Payment:
                        Payment(order, paymentItem, operationService, data, response);
                        break;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.DebugError(e);
                PluginContext.Operations.AddErrorMessage(e.Message, "Garvolia");
                operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(Pin));
            }
            PluginContext.Log.FinishMethod();
        }

        static void Payment(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, IOperationService operationService, GarvoliaData data, List<PaymentResponse> response)
        {
            PluginContext.Log.StartMethod();
            // Each amount is negated, summed across all responses and divided by 100. For example,
            // amounts of -15000 and -5000 give 200.00.
            decimal sumWithBonus = response.Sum(a => a.payments.Sum(b => -b.amount)) / 100m;
            // The payments are recorded before the item is resized, so they stay stored even if a
            // later call throws into the caller's catch.
            Storage.AddPayment(order.Id, response);

            // The same value is passed for all three sum arguments.
            operationService.ChangePaymentItemSum(sumWithBonus, sumWithBonus, sumWithBonus, paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin(Pin));

            // The purchase is built from the order fetched again after the resize, with the stored
            // benefits when a record exists.
            SubmitPurchaseRequest purchaseRequest = new SubmitPurchaseRequest
            {
                customers = new List<Model.Customer>(),
                purchase = Service.Helper.GetPurchase(PluginContext.Operations.GetOrderById(order.Id), data?.benefits)
            };
            
            // Without a stored record, the request is built but never sent.
            if(data != null)
            {
                // If clients is null, the ?. chain sets customers to null, replacing the empty
                // list set above.
                purchaseRequest.customers = data?.clients?.Select(a => a.customer)?.ToList();
                if (data.benefits != null)
                {
                    purchaseRequest.deals = Service.Helper.GetDeals(data.benefits);
                    purchaseRequest.redeemAssets = Service.Helper.GetAssets(data.benefits);
                }
                // A failed submit is logged and marks the order as unprocessed instead of
                // propagating, so the payment item keeps its new sum.
                try
                {
                    Service.SubmitPurchase.Submit(order.Id, purchaseRequest);
                    Storage.SetCanceled(order.Id, false);
                }
                catch (Exception e)
                {
                    PluginContext.Log.DebugError(e);
                    Storage.SetProcessed(order.Id, false);
                }
            }
            PluginContext.Log.FinishMethod();
        }
        
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Silent payment is always reported as possible, even though PaySilently does nothing.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return true;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Data.Organization.IPointOfSale pointOfSale,
            Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager)
        {
        }

        public void PaySilently(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale,
            Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager,
            IPaymentDataContext context)
        {
            // The whole order is passed here, not the payment item being deleted.
            Service.OrderEntityChangedEventArgs.CancelPaymentBonuses(order);
        }
	}
    #region

        /// <summary>
        /// Payment system "Garvolia Discount" with its own key; its handlers are empty or return
        /// constants, except CollectData.
        /// </summary>
        [Serializable]
        sealed class GarvoliaDiscountPaymentProcessor : IPaymentProcessor
        {
            public void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager,
                IPaymentDataContext context)
            {
                // Throws for every order and payment type, so this payment type's data can never
                // be collected through the normal flow.
                throw new Exceptions.PaymentActionFailedException("This payment type cannot be used", false);
            }

            public void Pay(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale,
                Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
            {
            }

            public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale,
                Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
            {
            }

            public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier,
                IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
            {
            }

            public string PaymentSystemKey
            {
                get { return paymentSystemKey; }
            }

            public string PaymentSystemName
            {
                get { return paymentSystemName; }
            }

            const string paymentSystemKey = "Garvolia Discount";
            const string paymentSystemName = "Garvolia Discount";

            public void OnPaymentAdded(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier,
                IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager,
                IPaymentDataContext context)
            {
            }

            public bool OnPreliminaryPaymentEditing(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier,
                IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager,
                IPaymentDataContext context)
            {
                return false;
            }

            public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
                Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
            {
            }

            /// <summary>
            /// Unlike CollectData, silent payment is reported as possible; PaySilently then does
            /// nothing.
            /// </summary>
            public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
            {
                return true;
            }

            public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Data.Organization.IPointOfSale pointOfSale,
                Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager)
            {
            }

            public void PaySilently(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale,
                Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
            {
            }

            public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier,
                IReceiptPrinter printer, IPaymentDataContext context)
            {
            }

            public void OnPaymentDeleting(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier,
                IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager,
                IPaymentDataContext context)
            {
            }
        }
    

    #endregion
}
