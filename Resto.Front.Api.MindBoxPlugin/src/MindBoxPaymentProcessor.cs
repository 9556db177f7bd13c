/*
 * Connects a bonus-points payment type to the host's payment pipeline. The host calls these
 * methods to decide whether a silent payment is allowed, to collect the write-off amount, to add
 * and pay, and to cancel or return. Most methods work through a per-order StorageData record read
 * from Storage by order id. Its customer, authorized flag, withdraw flag, withdrawamount and last
 * precheque response carry state from one call to the next. CollectData and OnPaymentAdded fix the
 * amount to write off, Pay and PaySilently recalculate the precheque with that amount and then
 * pass the sum to Helper.Payment, and the cancel and return methods undo the write-off through
 * Helper.
 */
using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.MindBoxPlugin.Logger;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.MindBoxPlugin
{
    /// <summary>
    /// Holds no instance state, so everything that must last between host calls lives in Storage.
    /// </summary>
    sealed class MindBoxPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Static, so a single logger is shared by every instance of the processor.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(MindBoxPaymentProcessor));

        public string PaymentSystemKey => "MindBoxBonus";

        public string PaymentSystemName => "MindBoxBonus";

        /// <summary>
        /// Returns true only when the order's stored record is already marked authorized, which Pay
        /// sets after phone authorization. An order with no stored record returns false.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            StorageData storagedata = Storage.GetData(orderId.Value);
            if (storagedata != null && storagedata.authorized)
            {
                return true;
            }
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder("CollectData", orderId, nameof(CollectData));
            try
            {
                // Refuses to collect again if the order already holds a prepay of the plugin's
                // bonus type.
                if (PluginContext.Operations.GetOrderById(orderId).Payments
                    .Any(x => x.Type.Id == MindBoxPlugin.BonusType.Id && x.IsPrepay))
                {
                    throw new PaymentActionFailedException("Уже добавлена предоплата типом Mindbox");
                }

                StorageData storagedata = Storage.GetData(orderId);
                // With no record or no customer, a lookup is offered only on the order pay screen.
                // On any other screen the cashier must bind the guest first.
                if (storagedata == null || storagedata.customer == null)
                {
                    if (!(MindBoxPlugin.CurrentScreen is IOrderPayScreen))
                    {
                        throw new PaymentActionFailedException("Гость не привязан, пожалуйста, привяжите гостя в заказ и повторите попытку");
                    }
                    if (!Helper.FindClient(orderId, viewManager, PluginContext.Operations))
                    {
                        throw new PaymentActionFailedException("Не найден клиент");
                    }
                    // The record is read again after the lookup, and a null result is treated as a
                    // cancellation.
                    storagedata = Storage.GetData(orderId);
                    if (storagedata == null)
                    {
                        throw new PaymentActionFailedException("Отмена");
                    }
                }

                // This first recalculation supplies the per-balance-type bonus info that is used
                // to choose the amount below.
                storagedata.response = Helper.UpdatePrecheque(storagedata, PluginContext.Operations.GetOrderById(orderId), false);

                // Only the balance type whose systemName equals the balance_name setting counts.
                // If there is none, collection stops here.
                var balance = storagedata.response.order?.bonusPointsInfoPerBalanceType?
                    .FirstOrDefault(x => x.balanceType?.ids?.systemName == Properties.Settings.Default.balance_name);
                if (balance == null)
                {
                    throw new PaymentActionFailedException("Нет бонусов для списания");
                }

                // On the pay screen the cashier enters the amount. The dialog is prefilled with
                // the available amount truncated to int, so 150.75 shows as 150. On other screens
                // the full available amount is taken without asking.
                if (MindBoxPlugin.CurrentScreen is IOrderPayScreen)
                {
                    IInputDialogResult inputResult = viewManager.ShowInputDialog(
                        "Введите сумму к списанию. \r\nНажмите отмена для начисления",
                        InputDialogTypes.Number,
                        (int)storagedata.response.order.bonusPointsInfoPerBalanceType.FirstOrDefault(x => x.balanceType?.ids.systemName == Properties.Settings.Default.balance_name).availableAmountForCurrentOrder);

                    // A null result means the dialog was cancelled, so nothing is written off and
                    // the withdraw flag is cleared.
                    if (inputResult == null)
                    {
                        storagedata.withdraw = false;
                        storagedata.withdrawamount = decimal.Zero;
                    }
                    else
                    {
                        // The entered number is capped by the available amount. For example,
                        // entering 500 with 320 available stores 320.
                        storagedata.withdrawamount = Math.Min(storagedata.response.order.bonusPointsInfoPerBalanceType.FirstOrDefault(x => x.balanceType?.ids.systemName == Properties.Settings.Default.balance_name)?.availableAmountForCurrentOrder ?? decimal.Zero, (decimal)((NumberInputDialogResult)inputResult).Number);
                        storagedata.withdraw = true;
                    }
                }
                else
                {
                    storagedata.withdrawamount = storagedata.response.order.bonusPointsInfoPerBalanceType
                        .FirstOrDefault(x => x.balanceType?.ids.systemName == Properties.Settings.Default.balance_name)?.availableAmountForCurrentOrder ?? decimal.Zero;
                    storagedata.withdraw = true;
                }

                _logger.InfoOrder($"Check for sum: {storagedata.withdrawamount}", orderId, nameof(CollectData));
                // A second recalculation runs with the chosen amount. The stored amount is then
                // cut to spentAmountForCurrentOrder from the new response. For example, a choice
                // of 320 with a reported 300 keeps 300.
                storagedata.response = Helper.UpdatePrecheque(storagedata, PluginContext.Operations.GetOrderById(orderId), false);
                storagedata.withdrawamount = Math.Min(storagedata.response.order.bonusPointsInfoPerBalanceType
                    .FirstOrDefault(x => x.balanceType?.ids.systemName == Properties.Settings.Default.balance_name)?.spentAmountForCurrentOrder ?? decimal.Zero, storagedata.withdrawamount);
                _logger.InfoOrder($"Sum now: {storagedata.withdrawamount}", orderId, nameof(CollectData));
                Storage.Save(orderId);
            }
            catch (Exception e)
            {
                // Every failure, including those thrown above, is logged and rethrown as
                // PaymentActionFailedException with the same message, so the host sees one
                // exception type.
                _logger.ErrorOrder("Error on collect data", orderId, e, nameof(CollectData));
                throw new PaymentActionFailedException(e.Message);
            }
            finally
            {
                _logger.InfoOrder("Finally.CollectData", orderId, nameof(CollectData));
            }
        }

        /// <summary>
        /// A PaymentActionFailedException passes through unchanged. Any other exception is wrapped
        /// with its message.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPayment on sum: {sum}", orderId, nameof(EmergencyCancelPayment));
            try
            {
                StorageData storagedata = Storage.GetData(orderId.Value);
                // The flag is cleared before rollback and recalculation, so the precheque is
                // rebuilt without a write-off and stored.
                storagedata.withdraw = false;
                // Rollback runs before the recalculation, so the precheque is rebuilt after the
                // undo.
                Helper.Rollback(orderId.Value);
                storagedata.response = Helper.UpdatePrecheque(storagedata, PluginContext.Operations.GetOrderById(orderId.Value), false);
                Storage.Save(orderId.Value);
            }
            catch (PaymentActionFailedException e)
            {
                _logger.ErrorOrder("Payment action failed on emergency cancel payment", orderId, e, nameof(EmergencyCancelPayment));
                throw;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on emergency cancel payment", orderId, e, nameof(EmergencyCancelPayment));
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPaymentSilently on sum: {sum}", orderId, nameof(EmergencyCancelPaymentSilently));
            // The silent signature has no view manager, so null is passed to the interactive
            // variant.
            EmergencyCancelPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Exceptions are not rethrown here. The catch logs the error and calls Helper.SetType for
        /// the payment's type with three zero amounts.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                _logger.InfoOrder($"OnPaymentAdded", order, nameof(OnPaymentAdded));

                StorageData storagedata = Storage.GetData(order.Id);
                // A customer whose processingStatus is NotFound is treated the same as a missing
                // record.
                if (storagedata == null || storagedata?.customer?.processingStatus == "NotFound")
                {
                    throw new PaymentActionFailedException("Не найден клиент");
                }

                // For a prepay, the payment's sum becomes the requested write-off and is compared
                // with the total the recalculated precheque reports as spent. For example, a 500
                // prepay with 300 spent is refused, and the message shows the configured balance
                // entry.
                if (paymentItem.IsPrepay)
                {
                    storagedata.withdrawamount = paymentItem.Sum;
                    storagedata.response = Helper.UpdatePrecheque(storagedata, PluginContext.Operations.GetOrderById(order.Id), false);
                    if (storagedata.response.order.totalBonusPointsInfo.spentAmountForCurrentOrder < paymentItem.Sum)
                    {
                        throw new PaymentActionFailedException("Невозможно списать бонусы, максимальное количество: " + storagedata.response.order.bonusPointsInfoPerBalanceType.FirstOrDefault(x => x.balanceType?.ids.systemName == Properties.Settings.Default.balance_name)?.ToString());
                    }

                    // The record is re-read before its customer, balances and authorized flag are
                    // passed to AddOrReplaceStorageData, and the result is then saved.
                    storagedata = Storage.GetData(order.Id);
                    Helper.AddOrReplaceStorageData(storagedata.customer, storagedata.balances, order.Id, storagedata.authorized, operationService);
                    Storage.Save(order.Id);
                    return;
                }

                // For a payment that is not a prepay, the record is refreshed the same way and
                // Helper.SetPaymentTypes is then applied to the order.
                storagedata = Storage.GetData(order.Id);
                Helper.AddOrReplaceStorageData(storagedata.customer, storagedata.balances, order.Id, storagedata.authorized, operationService);
                if (storagedata == null || storagedata?.customer?.processingStatus == "NotFound")
                {
                    throw new PaymentActionFailedException("Не найден клиент");
                }
                Helper.SetPaymentTypes(operationService, order.Id);
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on payment added", order, e, nameof(OnPaymentAdded));
                Helper.SetType(paymentItem.Type, order.Id, decimal.Zero, decimal.Zero, decimal.Zero, operationService);
            }
            finally
            {
                _logger.InfoOrder("Finally.OnPaymentAdded", order, nameof(OnPaymentAdded));
            }
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder("OnPaymentDeleting", order, nameof(OnPaymentDeleting));
            // Only the in-memory withdraw flag is cleared. Nothing is saved or recalculated in
            // this method.
            StorageData storagedata = Storage.GetData(order.Id);
            if (storagedata != null)
            {
                storagedata.withdraw = false;
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"OnPreliminaryPaymentEditing", order, nameof(OnPreliminaryPaymentEditing));
            // Returns false with no checks and only logs the call.
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"Pay on sum: {sum}", order, nameof(Pay));
            StorageData storagedata = Storage.GetData(order.Id);
            // Authorization happens once per order. If the order is not yet authorized, a code is
            // sent to the customer's phone, and when send_sms_confirm is set the code the cashier
            // enters is checked.
            if (!storagedata.authorized)
            {
                // When confirmation is required, a missing phone cancels the payment. When it is
                // not required and there is no phone, no code is sent, yet the customer is still
                // marked authorized below.
                if (string.IsNullOrEmpty(storagedata.customer.mobilePhone) && Properties.Settings.Default.send_sms_confirm)
                {
                    throw new PaymentActionCancelledException("У клиента не задан номер телефона. Задайте номер телефона и повторите оплату");
                }
                if (!string.IsNullOrEmpty(storagedata.customer.mobilePhone))
                {
                    MindBox.SendMobilePhoneAuthorizationCode(storagedata.customer.mobilePhone, out string error);
                    if (!Helper.CheckError(viewManager, error))
                    {
                        throw new PaymentActionFailedException(error);
                    }
                    if (Properties.Settings.Default.send_sms_confirm)
                    {
                        // Any dialog result other than StringInputDialogResult gives null, which
                        // counts as no code entered.
                        string chargeConfirmationCode = ((viewManager.ShowExtendedInputDialog(
                            "Введите код подтверждения", "", new ExtendedInputDialogSettings
                            {
                                NumericInputMode = NumericInputMode.NumericString,
                                TabTitleNumericString = "Код подтверждения"
                            }) as StringInputDialogResult)?.Result);
                        if (chargeConfirmationCode == null)
                        {
                            throw new PaymentActionCancelledException("Код подтверждения не введен");
                        }
                        // The response is checked first and its first validation message is used,
                        // falling back to its status. The out error string is checked after that.
                        BaseResponse response = MindBox.CheckMobilePhoneAuthorizationCode(storagedata.customer.mobilePhone, chargeConfirmationCode, out error);
                        if (!Helper.CheckError(viewManager, response))
                        {
                            throw new PaymentActionFailedException(response.validationMessages?.FirstOrDefault()?.message ?? response?.status);
                        }
                        if (!Helper.CheckError(viewManager, error))
                        {
                            throw new PaymentActionFailedException(error);
                        }
                    }
                }
                // Saving the flag lets later calls, including CanPaySilently, skip authorization.
                storagedata.authorized = true;
                Storage.Save(order.Id);
            }
            // The host's sum replaces any amount collected earlier. The response is stored on the
            // record even if it later fails the check.
            storagedata.withdrawamount = sum;
            PrechequeResponse precheque = Helper.UpdatePrecheque(storagedata, order, false);
            storagedata.response = precheque;
            if (!Helper.CheckError(viewManager, precheque))
            {
                throw new PaymentActionFailedException(precheque.status);
            }
            // Reached only after the precheque passes CheckError.
            Helper.Payment(order, sum);
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"PaySilently on sum: {sum}", order, nameof(PaySilently));
            StorageData storagedata = Storage.GetData(order.Id);
            // The flag and amount are saved before the recalculation, so they stay stored even if
            // UpdatePrecheque throws. The record is saved again with the response.
            storagedata.withdraw = true;
            storagedata.withdrawamount = sum;
            Storage.Save(order.Id);
            PrechequeResponse precheque = Helper.UpdatePrecheque(storagedata, order, false);
            storagedata.response = precheque;
            Storage.Save(order.Id);
            // No view manager exists in the silent path, so CheckError gets null.
            if (!Helper.CheckError(null, precheque))
            {
                throw new PaymentActionFailedException(precheque.status);
            }
            Helper.Payment(order, sum);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPayment on sum: {sum}", orderId, nameof(ReturnPayment));
            // The sum is only logged, and the return is handed to Helper.ReturnPayment with just
            // the order id, as in the two other return methods.
            Helper.ReturnPayment(orderId.Value);
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPaymentSilently on sum: {sum}", orderId, nameof(ReturnPaymentSilently));
            Helper.ReturnPayment(orderId.Value);
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum: {sum}", orderId, nameof(ReturnPaymentWithoutOrder));
            // A return needs an order id. Without one it is refused before Helper is called.
            if (orderId == null)
            {
                throw new PaymentActionFailedException("Возврат без заказа невозможен");
            }
            Helper.ReturnPayment(orderId.Value);
        }
    }
}
