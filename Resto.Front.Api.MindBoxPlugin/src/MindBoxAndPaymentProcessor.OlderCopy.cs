/*
 * Wraps the loyalty service's HTTP operations as static calls and plugs them into the
 * point-of-sale payment pipeline as a bonus-points payment processor. Each request method that
 * goes through Send builds a request object and passes it with an operation name. On a null or
 * empty error it deserializes the JSON reply; otherwise it returns null and the message travels
 * through the out parameter. Send and SendMenu read the endpoint, secret key and server addresses
 * from Settings.Default. MindBoxPaymentProcessor keeps per-order state in Storage: CollectData or
 * OnPaymentAdded chooses the customer and withdrawal amount, Pay or PaySilently recalculates the
 * precheque through Helper and then calls Helper.Payment, and the cancel and return callbacks
 * delegate to Helper.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Resto.Front.Api;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using Resto.Front.Api.MindBoxPlugin.Properties;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;



namespace Resto.Front.Api.MindBoxPlugin
{
    /// <summary>
    /// Holds no state apart from PointId; every call builds its own web client, so calls don't
    /// depend on one another's order.
    /// </summary>
    public static class MindBox
    {
        /// <summary>
        /// Copied into pointOfContact of each customer request built here; left null, the field is
        /// dropped from the JSON because Send ignores null values.
        /// </summary>
        public static string PointId { get; set; }
        #region Запросы

        /// <summary>
        /// Проверить клиента по телефону
        /// </summary>
        public static CustomerResponse CheckCustomer(string phone, out string error)
        {
            // Only mobilePhone is set on the customer; the other fields stay null and are left out
            // of the serialized body.
            var result = Send("operation=Offline.CheckCustomer", new CustomerRequest()
            {
                customer = new Customer()
                {
                    mobilePhone = phone
                },
                pointOfContact = MindBox.PointId
            }, out error);
            // Send reports failure only through error, so a non-empty error means result is null
            // and parsing is skipped; callers must test error, not just the returned object.
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<CustomerResponse>(result);
        }

        /// <summary>
        /// Проверить клиента по карте
        /// </summary>
        public static CustomerResponse CheckCustomerCard(string card, out string error)
        {
            // Same operation as CheckCustomer, but the customer is identified by
            // discountCard.ids.number instead of a phone.
            var result = Send("operation=Offline.CheckCustomer", new CustomerRequest()
            {
                customer = new Customer()
                {
                    discountCard = new DiscountCard()
                    {
                        ids = new Ids()
                        {
                            number = card
                        }
                    }
                },
                pointOfContact = MindBox.PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<CustomerResponse>(result);
        }
        /// <summary>
        /// Зарегистрировать клиента
        /// </summary>
        public static CustomerResponse RegisterCustomer(string phone, out string error)
        {
            var result = Send("operation=Offline.RegisterCustomer", new CustomerRequest()
            {
                customer = new Customer()
                {
                    mobilePhone = phone
                },
                pointOfContact = MindBox.PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<CustomerResponse>(result);
        }

        /// <summary>
        /// Отправить повторное смс
        /// </summary>
        public static CustomerResponse ResendMobilePhoneConfirmationCode(string phone, out string error)
        {
            // Takes the phone only and parses the reply as a CustomerResponse, like the other
            // customer calls.
            var result = Send("operation=Offline.ResendMobilePhoneConfirmationCode", new CustomerRequest()
            {
                customer = new Customer()
                {
                    mobilePhone = phone
                },
                pointOfContact = MindBox.PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<CustomerResponse>(result);
        }

        /// <summary>
        /// Подтвердить телефон
        /// </summary>
        public static SmsConfirmResponse ConfirmPhone(string phone, string number, out string error)
        {
            // The entered code goes in smsConfirmation.code next to the phone, and the reply is
            // parsed as SmsConfirmResponse rather than CustomerResponse.
            var result = Send("operation=Offline.ConfirmMobilePhone", new SmsConfirmRequest()
            {
                customer = new Customer()
                {
                    mobilePhone = phone
                },
                pointOfContact = MindBox.PointId,
                smsConfirmation = new SmsConfirmation()
                {
                    code = number
                }
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<SmsConfirmResponse>(result);
        }

        /// <summary>
        /// Редактирование клиента
        /// </summary>
        internal static CustomerResponse EditCustomer(Customer customer, out string error)
        {
            // Copies only mindboxId, birth date and names from the given customer, so customer.ids
            // must be non-null or a NullReferenceException occurs before any request; null fields
            // are omitted, not sent as empty.
            var result = Send("operation=Offline.EditCustomer", new CustomerRequest()
            {
                customer = new Customer()
                {
                    ids = new Ids()
                    {
                        mindboxId = customer.ids.mindboxId
                    },
                    birthDate = customer.birthDate,
                    firstName = customer.firstName,
                    lastName = customer.lastName,
                },
                pointOfContact = MindBox.PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<CustomerResponse>(result);
        }

        /// <summary>
        /// Отправить авторизационный код
        /// </summary>
        public static CustomerResponse SendMobilePhoneAuthorizationCode(string phone, out string error)
        {
            var result = Send("operation=Offline.SendMobilePhoneAuthorizationCode", new CustomerRequest()
            {
                customer = new Customer()
                {
                    mobilePhone = phone
                },
                pointOfContact = MindBox.PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<CustomerResponse>(result);
        }

        /// <summary>
        /// Проверка авторизованного кода
        /// </summary>
        public static BaseResponse CheckMobilePhoneAuthorizationCode(string phone, string number, out string error)
        {
            // The code travels in the authentificationCode field, and only the BaseResponse part
            // of the reply is parsed.
            var result = Send("operation=Offline.CheckMobilePhoneAuthorizationCode", new CustomerRequest()
            {
                customer = new Customer()
                {
                    mobilePhone = phone
                },
                pointOfContact = MindBox.PointId,
                authentificationCode = number
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<BaseResponse>(result);
        }

        /// <summary>
        /// Очистка телефона
        /// </summary>
        public static CustomerResponse ClearMobilePhone(string id, out string error)
        {
            // Reuses the EditCustomer operation, addressing the customer by mindboxId and sending
            // a fixed marker string as mobilePhone instead of a number.
            var result = Send("operation=Offline.EditCustomer", new CustomerRequest()
            {
                customer = new Customer()
                {
                    ids = new Ids()
                    {
                        mindboxId = id
                    },
                    mobilePhone = "%CLEAR%"
                },
                pointOfContact = MindBox.PointId
            }, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<CustomerResponse>(result);
        }

        /// <summary>
        /// Заказ с авторизованным клиентом
        /// </summary>
        public static PrechequeResponse AuthorizedPreorder(PrechequeRequest request, out string error)
        {
            // The preorder calls pass the caller's request through unchanged, so pointOfContact
            // and all other fields must already be filled by the caller.
            var result = Send("operation=Offline.AuthorizedPreorder", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<PrechequeResponse>(result);
        }

        /// <summary>
        /// Заказ с неавторизованным клиентом
        /// </summary>
        public static PrechequeResponse UnauthorizedPreorder(PrechequeRequest request, out string error)
        {
            var result = Send("operation=Offline.UnauthorizedPreorder", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<PrechequeResponse>(result);
        }

        /// <summary>
        /// Заказ с анонимным клиентом
        /// </summary>
        public static PrechequeResponse AnonymousPreorder(PrechequeRequest request, out string error)
        {
            var result = Send("operation=Offline.AnonymousPreorder", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<PrechequeResponse>(result);
        }

        /// <summary>
        /// Создать авторизованный заказ
        /// </summary>
        public static PrechequeResponse CreateAuthorizedOrder(PrechequeRequest request, string transaction_id, out string error)
        {
            // The transaction id is concatenated into the query string as is, with no URL
            // escaping.
            var result = Send("operation=Offline.CreateAuthorizedOrder" + "&transactionId=" + transaction_id, request, out error);

            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<PrechequeResponse>(result);
        }

        /// <summary>
        /// Создать анонимный заказ
        /// </summary>
        public static PrechequeResponse CreateAnonymousOrder(PrechequeRequest request, string transaction_id, out string error)
        {
            var result = Send("operation=Offline.CreateAnonymousOrder" + "&transactionId=" + transaction_id, request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<PrechequeResponse>(result);
        }

        /// <summary>
        /// Создать неавторизованный заказ
        /// </summary>
        public static PrechequeResponse CreateUnauthorizedOrder(PrechequeRequest request, string transaction_id, out string error)
        {
            var result = Send("operation=Offline.CreateUnauthorizedOrder" + "&transactionId=" + transaction_id, request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<PrechequeResponse>(result);
        }

        /// <summary>
        /// Возврат
        /// </summary>
        public static PrechequeResponse Return(PrechequeRequest request, out string error)
        {
            var result = Send("operation=Offline.Return", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<PrechequeResponse>(result);
        }

        /// <summary>
        /// Смена статуса заказа
        /// </summary>
        public static PrechequeResponse ChangeState(ChangeStatusRequest request, out string error)
        {

            // Sends a ChangeStatusRequest but parses the reply as PrechequeResponse.
            var result = Send("operation=Offline.ChangeStatus", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<PrechequeResponse>(result);
        }

        /// <summary>
        /// Отправить запрос
        /// </summary>
        private static string Send(string path, object request, out string error)
        {
            try
            {

                // A new client per call, so the headers below are added afresh every time and
                // never accumulate.
                var client = new WebClient();
                client.Encoding = Encoding.UTF8;
                // WebHeaderCollection.Add with a single "name: value" string splits it at the
                // colon into header name and value.
                client.Headers.Add("Mindbox-Integration: Braratro");
                client.Headers.Add("Mindbox-Integration-Version: " + "1.0");
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                client.Headers.Add(HttpRequestHeader.Authorization, string.Format("Mindbox secretKey=\"{0}\"", Settings.Default.secret_key));

                // Null properties are dropped, so request fields left unset never reach the
                // service.
                var jsonstring = JsonConvert.SerializeObject(request, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                // Example: server setting S? with endpoint E and path operation=Offline.Return
                // gives S?endpointId=E&operation=Offline.Return; TrimEnd removes trailing question
                // marks so the separator is never doubled.
                var url = Settings.Default.server.TrimEnd('?') + "?endpointId=" + Settings.Default.endpoint + "&" + path;
                PluginContext.Log.Info(url + "\r\n" + jsonstring);

                // UploadString posts the body and throws WebException on a non-success status,
                // which moves control to the first catch.
                var result = client.UploadString(url, jsonstring);
                PluginContext.Log.Info(result);
                // Success is signalled by a null error, which callers test with IsNullOrEmpty.
                error = null;
                return result;

            }
            catch (WebException ex)
            {
                PluginContext.Log.Error(ex.ToString());

                // Response is null when no reply arrived at all, such as a refused connection or
                // timeout; then only the exception message is returned.
                var responseStream = ex.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    // The whole error body is read before any parsing, and logged raw below.
                    error = new StreamReader(responseStream).ReadToEnd();

                    PluginContext.Log.Error(error);
                    // A JSON error body is reduced to its "error" property when that property
                    // exists. Any other body, such as HTML or plain text, is passed on whole as
                    // the error text. An empty body or an empty "error" leaves the exception text.
                    if (error.StartsWith("{"))
                    {
                        // A body that starts with a brace but isn't valid JSON throws
                        // JsonReaderException, which is swallowed so the raw body remains the
                        // error.
                        try
                        {
                            var json = JObject.Parse(error);
                            // Example: body {"error":"Bad key"} gives error Bad key, while
                            // {"status":"x"} has no error property and the whole body is kept.
                            error = json.GetValue("error")?.ToString() ?? error;
                        }
                        catch (JsonReaderException) { }
                    }
                    if (string.IsNullOrEmpty(error))
                        error = ex.Message;
                    return null;
                }

                error = ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception returns its message alone, with null as the result.
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Запрос на оффлайн заказ
        /// </summary>
        internal static BaseResponse Offline(PrechequeRequest request, out string error)
        {
            // Sends the precheque request as a saved offline order and parses only a BaseResponse.
            var result = Send("operation=Offline.SaveOfflineOrder", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<BaseResponse>(result);
        }

        /// <summary>
        /// Отправить продукт
        /// </summary>
        internal static BaseResponse SendProduct(SendProductRequest request, out string error)
        {
            // Product catalog requests go through Send like the order calls, unlike SendMenu.
            var result = Send("operation=Offline.SendProductCatalog", request, out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<BaseResponse>(result);
        }

        /// <summary>
        /// Отправить меню
        /// </summary>
        internal static void SendMenu(string csv)
        {
            try
            {
                // Posts raw CSV to the separate products server rather than JSON through Send, and
                // returns nothing: every failure is only logged, so the caller gets no signal that
                // the upload failed.
                var client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("Mindbox-Integration: Braratro");
                client.Headers.Add("Mindbox-Integration-Version: " + "1.0");
                client.Headers.Add(HttpRequestHeader.ContentType, "text/csv; charset=utf-8");
                client.Encoding = Encoding.UTF8;
                client.Headers.Add(HttpRequestHeader.Authorization, string.Format("Mindbox secretKey=\"{0}\"", Settings.Default.secret_key));

                // csvCodePage=65001 is the UTF-8 code page, matching the body encoding, and each
                // call gets a fresh Guid as transactionId.
                var url = string.Format("{0}?endpointId={1}&operation=ImportProducts&csvCodePage=65001&externalSystem={2}&brand={3}&transactionId={4}",
                    Settings.Default.products_server.TrimEnd('?'),
                    Settings.Default.endpoint,
                    Settings.Default.product_id,
                    Settings.Default.brand,
                    Guid.NewGuid());
                PluginContext.Log.Info(url);

                var result = client.UploadString(url, csv);
                PluginContext.Log.Info(result);

            }
            catch (WebException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                var responseStream = ex.Response?.GetResponseStream();
                if (responseStream != null)
                {
                    var error = new StreamReader(responseStream).ReadToEnd();
                    PluginContext.Log.Error(error);
                    return;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        #endregion
    }

    /// <summary>
    /// Registered with the front API under the key MindBoxBonus; all per-order state lives in
    /// Storage keyed by order id, so every callback begins by looking it up.
    /// </summary>
    [UsedImplicitly]
    internal sealed class MindBoxPaymentProcessor :
        IPaymentProcessor
    {
        /// <summary>
        /// Ключ, который позволит идентифицировать обработчик
        /// </summary>
        public string PaymentSystemKey { get { return "MindBoxBonus"; } }

        /// <summary>
        /// Отображаемое имя обработчика
        /// </summary>
        public string PaymentSystemName { get { return "MindBoxBonus"; } }

        /// <summary>
        /// Silent payment is allowed only when stored data exists for the order and its customer is
        /// already authorized; orderId must be non-null, because .Value throws
        /// InvalidOperationException otherwise.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            var data = Storage.GetData(orderId.Value);
            if (data != null)
            {
                if (data.authorized) return true;
            }

            return false;
        }

        /// <summary>
        /// Decides how many bonus points to withdraw and stores that in the order's data; any
        /// exception is logged and rethrown as PaymentActionFailedException with its message, so
        /// the front shows that text.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CollectData");
            try
            {
                // Refuses to collect again when the order already holds a prepayment of the
                // plugin's bonus type.
                if (PluginContext.Operations.GetOrderById(orderId).Payments.Any(x => x.Type.Id == MindBoxPlugin.BonusType.Id && x.IsPrepay))
                {
                    throw new PaymentActionFailedException("Уже добавлена предоплата типом Mindbox");
                }

                StorageData data = Storage.GetData(orderId);

                if (data == null || data.customer == null)
                {
                    // Without a linked customer, lookup is allowed only from the order pay screen;
                    // on any other screen the cashier must link the guest first.
                    if (!(MindBoxPlugin.CurrentScreen is IOrderPayScreen))
                    {
                        throw new PaymentActionFailedException("Гость не привязан, пожалуйста, привяжите гостя в заказ и повторите попытку");
                    }

                    if (Helper.FindClient(orderId, viewManager) == false)
                    {
                        throw new PaymentActionFailedException("Не найден клиент");
                    }
                    // Data is read again after FindClient reports success; an entry that is still
                    // missing is treated as cancellation.
                    data = Storage.GetData(orderId);
                    if (data == null)
                    {
                        throw new PaymentActionFailedException("Отмена");
                    }
                }

                // The first recalculation against the current order yields the amount available
                // for this order before any amount is chosen.
                data.response = Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(orderId),false);
               
                // Only the balance whose systemName equals the balance_name setting counts; a
                // missing order, list or balance type yields null through the null-conditional
                // chain and ends with no bonuses.
                var balanceinfo = data.response.order?.bonusPointsInfoPerBalanceType?.FirstOrDefault(x => x.balanceType?.ids?.systemName == Resto.Front.Api.MindBoxPlugin.Properties.Settings.Default.balance_name);
                if (balanceinfo == null)
                {
                    throw new PaymentActionFailedException("Нет бонусов для списания");
                }
                if (MindBoxPlugin.CurrentScreen is IOrderPayScreen)
                {
                    // The prompt is prefilled with the available amount cast to int, so only the
                    // suggestion loses the fraction. Example: 152.7 available is shown as 152.
                    var inputResult = viewManager.ShowInputDialog
                    (
                          "Введите сумму к списанию. "+ Environment.NewLine + "Нажмите отмена для начисления",
                          InputDialogTypes.Number,
                          (int)data.response.order.bonusPointsInfoPerBalanceType.FirstOrDefault(x => x.balanceType?.ids.systemName == Resto.Front.Api.MindBoxPlugin.Properties.Settings.Default.balance_name).availableAmountForCurrentOrder
                    );
                    // Cancelling the dialog means no withdrawal, so points are only accrued, as
                    // the prompt tells the cashier.
                    if (inputResult == null)
                    {
                        data.withdraw = false;
                        data.withdrawamount = 0;
                    }
                    else
                    {
                        // The entry is capped at the available amount. Example: 500 typed with
                        // 152.7 available gives 152.7.
                        data.withdrawamount = Math.Min(
                            data.response.order.bonusPointsInfoPerBalanceType.FirstOrDefault(x => x.balanceType?.ids.systemName == Resto.Front.Api.MindBoxPlugin.Properties.Settings.Default.balance_name)?.availableAmountForCurrentOrder ?? 0, (decimal)((NumberInputDialogResult)inputResult).Number);
                        data.withdraw = true;
                    }

                }
                else
                {
                    // Off the pay screen the whole available amount is taken without asking.
                    data.withdrawamount = data.response.order.bonusPointsInfoPerBalanceType.FirstOrDefault(x => x.balanceType?.ids.systemName == Resto.Front.Api.MindBoxPlugin.Properties.Settings.Default.balance_name)?.availableAmountForCurrentOrder ?? 0;
                    data.withdraw = true;
                }

                PluginContext.Log.Info("Check for sum: " + data.withdrawamount);

                // The second recalculation sends the chosen amount, so the reply states how much
                // the service actually spends.
                data.response = Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(orderId), false);

                // Keeps the smaller of the chosen amount and spentAmountForCurrentOrder. Example:
                // 152.7 chosen with 120 spendable gives 120; a missing balance gives 0.
                data.withdrawamount = Math.Min(
                            data.response.order.bonusPointsInfoPerBalanceType.FirstOrDefault(x => x.balanceType?.ids.systemName == Resto.Front.Api.MindBoxPlugin.Properties.Settings.Default.balance_name)?.spentAmountForCurrentOrder ?? 0, data.withdrawamount);

                PluginContext.Log.Info("Sum now: " + data.withdrawamount);
                // Reached only after both recalculations succeed; any exception above skips the
                // save.
                Storage.Save(orderId);
                return;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                PluginContext.Log.Info("Finally.CollectData");
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Turns withdrawal off, rolls back through Helper, then recalculates so the stored
                // response reflects no spending; stored data must exist for the order, or the
                // resulting NullReferenceException is wrapped as a payment failure.
                var data = Storage.GetData(orderId.Value);
                data.withdraw = false;
                Helper.Rollback(orderId.Value);
                data.response = Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(orderId.Value),false);
                Storage.Save(orderId.Value);

            }
            catch (PaymentActionFailedException ex)
            {
                // Already a payment failure, so it is rethrown unchanged; other exceptions below
                // are wrapped to carry their message.
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // The silent variant runs the same cancellation with no view manager.
            EmergencyCancelPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Errors here are not rethrown: the catch logs them and calls Helper.SetType with zero
            // amounts for the added payment's type.
            try
            {
                PluginContext.Log.Info("OnPaymentAdded");

                var data = Storage.GetData(order.Id);

                // A customer reported with processingStatus NotFound is treated the same as no
                // stored data.
                if (data == null || data?.customer?.processingStatus == "NotFound")
                {
                    throw new PaymentActionFailedException("Не найден клиент");
                }
                if (paymentItem.IsPrepay)
                {
                    // For a prepayment the entered sum becomes the withdrawal request and is
                    // checked against what the recalculated precheque can spend.
                    data.withdrawamount = paymentItem.Sum;

                    data.response = Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(order.Id), false);

                    // Example: 300 entered with 250 spendable fails, and the message appends the
                    // ToString of the matching balance entry.
                    if (data.response.order.totalBonusPointsInfo.spentAmountForCurrentOrder < paymentItem.Sum)
                    {
                        throw new PaymentActionFailedException($"Невозможно списать бонусы, максимальное количетсво: {data.response.order.bonusPointsInfoPerBalanceType.FirstOrDefault(x => x.balanceType?.ids.systemName == Resto.Front.Api.MindBoxPlugin.Properties.Settings.Default.balance_name)?.ToString()}");
                    }
                    data = Storage.GetData(order.Id);
                    // Writes the stored customer, balances and authorization flag back through
                    // Helper using this callback's operation service.
                    Helper.AddOrReplaceStorageData(data.customer, data.balances, order.Id, data.authorized, operationService);
                    Storage.Save(order.Id);
                    return;

                }

                data = Storage.GetData(order.Id);
                Helper.AddOrReplaceStorageData(data.customer, data.balances, order.Id, data.authorized, operationService);
                if (data == null || data?.customer?.processingStatus == "NotFound")
                {
                    throw new PaymentActionFailedException("Не найден клиент");
                }
                // For a payment that isn't a prepayment, the plugin's discount and bonus payment
                // types are applied to the order through Helper.
                Helper.SetPaymentTypes(operationService, MindBoxPlugin.DiscountType, MindBoxPlugin.BonusType, order.Id);

                return;

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
            }
            finally
            {
                PluginContext.Log.Info("Finally.OnPaymentAdded");
            }
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Deleting the payment only turns withdrawal off in memory; nothing is saved or
            // recalculated here.
            var data = Storage.GetData(order.Id);
            if (data != null)
                data.withdraw = false;
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("OnPreliminaryPaymentEditing");
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("Pay order " + order.Number);
            // An unauthorized customer must be authorized before points are spent: a code is sent,
            // and when send_sms_confirm is set the cashier enters it and it is checked. Data must
            // exist for the order.
            var data = Storage.GetData(order.Id);
            if (!data.authorized)
            {
                string error;
                MindBox.SendMobilePhoneAuthorizationCode(data.customer.mobilePhone, out error);
                // CheckError receives the error string here and response objects in the later
                // checks; a false result aborts the payment.
                if (!Helper.CheckError(viewManager, error))
                    throw new PaymentActionFailedException(error);

                if (Resto.Front.Api.MindBoxPlugin.Properties.Settings.Default.send_sms_confirm)
                {
                    var number = (viewManager.ShowExtendedInputDialog("Введите код подтверждения", "",
                        new ExtendedInputDialogSettings()
                        {
                            NumericInputMode = NumericInputMode.Real,
                            TabTitleNumericString = "Код подтверждения"
                        }) as StringInputDialogResult)?.Result;
                    // A closed dialog or a result that isn't a string gives null, which cancels
                    // rather than fails the payment.
                    if (number == null)
                        throw new PaymentActionCancelledException("Код подтверждения не введен");

                    var result = MindBox.CheckMobilePhoneAuthorizationCode(data.customer.mobilePhone, number, out error);
                    if (!Helper.CheckError(viewManager, result))
                        throw new PaymentActionFailedException(result?.validationMessages?.FirstOrDefault()?.message ?? result?.status);

                    if (!Helper.CheckError(viewManager, error))
                        throw new PaymentActionFailedException(error);
                }

                // With send_sms_confirm off, the customer is marked authorized right after the
                // code is sent, with no check of the code.
                data.authorized = true;
                
                
                Storage.Save(order.Id);
            }

            // The sum passed by the front replaces any amount chosen in CollectData before the
            // recalculation.
            data.withdrawamount = sum;
            var response = Helper.UpdatePrecheque(data, order, false);
            data.response = response;
            
            if (!Helper.CheckError(viewManager, response))
                throw new PaymentActionFailedException(response.status);


            // Reached only when CheckError accepted the recalculated response.
            Helper.Payment(order, sum);
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Has no authorization step; CanPaySilently returns true only for authorized
            // customers. Data is saved once with the requested amount and again with the response.
            PluginContext.Log.Info("PaySilently" + order.Number);

            var data = Storage.GetData(order.Id);
            data.withdraw = true;
            data.withdrawamount = sum;

            Storage.Save(order.Id);

            var response = Helper.UpdatePrecheque(data, order,false);
            data.response = response;
            Storage.Save(order.Id);
            
            // A null view manager is passed because silent mode has no UI.
            if (!Helper.CheckError(null, response)) 
                throw new PaymentActionFailedException(response.status);

            Helper.Payment(order, sum);
        }

        // refund or cancel, или отменить предоплату
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // All three return callbacks ignore the sum and delegate to Helper.ReturnPayment by
            // order id; orderId must be non-null here.
            Helper.ReturnPayment(orderId.Value);
        }
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            Helper.ReturnPayment(orderId.Value);
        }
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // Without an order id there is no order to return against, so the return is refused
            // with a message.
            if (orderId == null)
                throw new PaymentActionFailedException("Возврат без заказа невозможен");
            Helper.ReturnPayment(orderId.Value);
        }
    }
}
