/*
 * Connects the host's order workflow to a loyalty service called through the MindBox class. The
 * constructor registers menu and order-screen buttons, notification handlers, an HTTP server, a
 * payment system, cheque printing hooks, external sync operations and timers, and pushes each
 * disposable onto a stack that Dispose pops in reverse. Loyalty state for each order lives in
 * Storage as StorageData keyed by order id; the handlers read it, refresh it through
 * Helper.UpdatePrecheque and save it. A one-minute timer retries records left in offline states,
 * and closing an order moves its stored state toward Confirmed.
 */
namespace Resto.Front.Api.MindBoxPlugin
{
    using Newtonsoft.Json;
    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Card;
    using Resto.Front.Api.Data.Cheques;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.DataTransferObjects;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Screens;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Data.View;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.Exceptions.ReportingApi;
    using Resto.Front.Api.Extensions;
    using Resto.Front.Api.MindBoxPlugin.Properties;
    using Resto.Front.Api.MindBoxPlugin.waiter;
    using Resto.Front.Api.Native;
    using Resto.Front.Api.OperationContexts;
    using Resto.Front.Api.UI;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Xml.Linq;

    /// <summary>
    /// Observes screen changes, delivery-order changes and order changes. Only screen and order
    /// changes do any work.
    /// </summary>
    [PluginLicenseModuleId(21044018)]
    public class MindBoxPlugin : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IDeliveryOrder>>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Static field holding the payment processor that the constructor creates and registers
        /// with the host.
        /// </summary>
        static MindBoxPaymentProcessor bonusPaymentProcessor;

        /// <summary>
        /// Collects every registration. Dispose pops them last in, first out, so later
        /// registrations are released before earlier ones.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        /// <summary>
        /// Looked up on every access by matching the discount_type setting against discount type
        /// names. It is null when no name matches.
        /// </summary>
        public static IDiscountType DiscountType => PluginContext.Operations.GetDiscountTypes().FirstOrDefault(x => x.Name == Settings.Default.discount_type);

        /// <summary>
        /// Queried on every access as the first active payment type of kind "MindBoxBonus". It is
        /// null when the host returns none.
        /// </summary>
        public static IPaymentType BonusType => PluginContext.Operations.GetActivePaymentTypes("MindBoxBonus").FirstOrDefault();

        private HttpServer server;
        /// <summary>
        /// The daily menu upload timer, created only when send_menu is set. It is kept in this
        /// field, not on the subscriptions stack.
        /// </summary>
        private Timer timer;

        public MindBoxPlugin()
        {
            // Runs first so that a WPF Application and its dispatcher exist before any button or
            // dialog needs them.
            InitializeUiDispatcher();

            this.subscriptions = new Stack<IDisposable>();
            // Any exception during registration is logged and swallowed. The plugin stays loaded
            // with whatever was registered before the failure, and every later step is skipped.
            try
            {
                // Each plugin menu button returns a disposable that removes it again; the three
                // buttons cover registration, client search and menu upload.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Mindbox - регистрация пользователя", RegisterAction));
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Mindbox - поиск пользователя", FindClient));
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Mindbox - выгрузка меню", SendMenu));

                subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));

                subscriptions.Push(PluginContext.Notifications.DeliveryOrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));

                // When the cafe session closes, all stored order data is dropped and the empty
                // store is written out.
                subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(ctx =>
                {
                    Storage.RemoveAllData();

                    Storage.Save();
                }));

                // When the host splits an order across cash registers, every new order id gets a
                // record carrying the original's fields, so loyalty data follows each part of the
                // split.
                subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(ctx =>
                {
                    var d = Storage.GetData(ctx.Item1.Id);
                    if(d != null)
                    {
                        foreach(var newId in ctx.Item2)
                        {
                            Storage.AddData(new StorageData
                            {
                                orderId = newId,
                                authorized = d.authorized,
                                balances = d.balances,
                                client = d.client,
                                customer = d.customer,
                                lines = d.lines,
                                promocode = d.promocode,
                                response = d.response,
                                state = d.state,
                                transaction = d.transaction,
                                withdraw = d.withdraw,
                                withdrawamount = d.withdrawamount
                            }, true);
                        }
                    }
                }));

                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("MINDBOX", MindBoxClick));
                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("ПРОМОКОД", PromocodeClick));

                subscriptions.Push(PluginContext.Notifications.OrderEditCardSlided.Subscribe(OrderEditCardSlided));

                // A storno passes the order to Helper.ReturnPayment. Errors are only logged, so
                // the storno handler never throws.
                subscriptions.Push(PluginContext.Notifications.OrderStorned.Subscribe(ctx =>
                {
                    try
                    {
                        var order = ctx.Item1;
                        PluginContext.Log.Info("Order: " + order.Number + " storned");
                        Helper.ReturnPayment(order);
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }));

                // Before the payment screen opens, NavigatingOnPaymentScreen prepares delivery
                // handling and payment types.
                subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen
                    .Subscribe(ctx =>
                    {
                        NavigatingOnPaymentScreen(ctx);
                    }));

                // Requests on the server_port setting are handed to Server_ProcessRequest.
                server = new HttpServer(20);
                server.ProcessRequest += Server_ProcessRequest;
                server.Start(Settings.Default.server_port);

                bonusPaymentProcessor = new MindBoxPaymentProcessor();
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(bonusPaymentProcessor));

                // Both printing hooks add a loyalty block only for orders that have stored data.
                subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrinting));
                subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting));

                // The "Sync" operation receives a StorageData record as JSON from another
                // terminal, whose id is Item4. It replaces the local record for that order, saves,
                // and replies with an empty string.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("Resto.Front.Api.MindBoxPlugin", "Sync", a =>
                {
                    var term = PluginContext.Operations.GetTerminalById(a.Item4);
                    PluginContext.Log.Info("Got data from " + term.Name + ": " + a.Item1);

                    var data = JsonConvert.DeserializeObject<StorageData>(a.Item1);
                    Storage.RemoveData(data.orderId);
                    Storage.AddData(data);
                    Storage.Save();

                    return "";
                }));

                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("Resto.Front.Api.MindBoxPlugin", "SyncDeleted", a =>
                {
                    var term = PluginContext.Operations.GetTerminalById(a.Item4);
                    PluginContext.Log.Info("Got data from " + term.Name + ": " + a.Item1);

                    // Guid.Parse throws on malformed text before anything is removed.
                    var orderId = Guid.Parse(a.Item1);
                    Storage.RemoveData(orderId);
                    Storage.Save();
                    return "";
                }));

                // Callback runs at once and then every minute to retry offline states. The timer
                // is disposed together with the other subscriptions.
                subscriptions.Push(new Timer(Callback, null, TimeSpan.FromSeconds(0), TimeSpan.FromMinutes(1)));

                // These settings apply to the whole process: outgoing HTTP calls use TLS 1.2, and
                // the added validation callback accepts a certificate only when there are no
                // policy errors.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback += delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
                {
                    return policyErrors == SslPolicyErrors.None;
                };

                // PointId becomes the host restaurant's CrmId as text, or null when it has none.
                MindBox.PointId = PluginContext.Operations.GetHostRestaurant().CrmId.HasValue ? PluginContext.Operations.GetHostRestaurant().CrmId.Value.ToString() : null;

                PluginContext.Log.Info(BonusType.Name + " (" + BonusType.Id + ")");

                if(Settings.Default.send_menu)
                {
                    // The menu timer first fires after one minute and then every minute; callback
                    // itself limits uploads to once per day.
                    timer = new Timer(callback, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
                }
            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Sends the menu at most once per calendar day: only when today is later than the date of
        /// last_send_products and the time of day has passed time_sendProducts. Example: last sent
        /// yesterday at 10:05, setting 09:00, now 09:01 today, so it sends and records now. The
        /// timestamp is saved before sending, so a failed upload is not retried that same day.
        /// </summary>
        private void callback(object state)
        {
            try
            {
                if(DateTime.Now.Date > Settings.Default.last_send_products.Date)
                {
                    if(DateTime.Now.TimeOfDay > Settings.Default.time_sendProducts)
                    {
                        PluginContext.Log.Info("Sending products");
                        Settings.Default.last_send_products = DateTime.Now;
                        Settings.Default.Save();
                        SendMenu((null, null));
                    }
                }
            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Builds a semicolon-separated list of the whole menu, writes a timestamped copy to the
        /// plugin's data directory, and sends the joined text through MindBox.SendMenu. The timer
        /// calls it with (null, null) as its context.
        /// </summary>
        private void SendMenu((IViewManager, IReceiptPrinter) ctx)
        {
            var hierarchical_menu = PluginContext.Operations.GetHierarchicalMenu();

            var lines = new List<string>();
            // The header's first and fourth columns include the value of the product_id setting.
            lines.Add(Settings.Default.product_id + ";Name;Description;Categories" + Settings.Default.product_id + ";Price");
            Sync(hierarchical_menu.ProductGroups, hierarchical_menu.Products, null, ref lines);

            // The file name is stamped down to the second (ddMMyyyyHHmmss), so two uploads in the
            // same second write to the same file.
            File.WriteAllLines(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "products" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".csv"), lines.ToArray());
            // Lines are joined with CRLF. Aggregate needs at least one element, and the header
            // line always provides it.
            MindBox.SendMenu(lines.Aggregate((a, b) => a + "\r\n" + b));
        }

        /// <summary>
        /// Walks the menu depth first: the products at the current level are written, then each
        /// child group is entered with its own groups and products.
        /// </summary>
        private void Sync(IReadOnlyList<IProductGroup> productGroups, IReadOnlyList<IProduct> products, IProductGroup parent_group, ref List<string> lines)
        {
            foreach (var product in products) 
            {
                // Each row holds the first id from Helper.GetIds, then the name, description,
                // category name and price. CR and LF inside text fields become spaces so each
                // product stays on one line.
                lines.Add(string.Format("{0};{1};{2};{3};{4}", Helper.GetIds(product).First().Value, product.Name.Replace('\n', ' ').Replace('\r', ' '),  product.Description.Replace('\n', ' ').Replace('\r', ' '),
                    product.Category?.Name.Replace('\n', ' ').Replace('\r', ' '), product.Price));
            }

            foreach(var group in productGroups)
            {
                Sync(group.TryGetChildGroups(), group.TryGetChildProducts(), group, ref lines);
            }
        }

        /// <summary>
        /// Adds a block below the bill footer for orders with stored loyalty data. It returns null,
        /// meaning nothing is added, when there is no data or when anything throws. UpdatePrecheque
        /// is called with the stored data and the current order, and its return value is not kept
        /// here.
        /// </summary>
        private ChequeExtensions BillChequePrinting(Guid orderId)
        {
            try
            {
                PluginContext.Log.Info("BillChequePrinting " + orderId);
                var data = Storage.GetData(orderId);
                if(data == null)
                {
                    return null;
                }

                var order = PluginContext.Operations.GetOrderById(orderId);
                Helper.UpdatePrecheque(data, order, false);

                // The block is cheque markup in XML inside a left element; each pair element
                // carries a left label and a right value.
                var after_bill = new XElement("left");
                after_bill.Add(new XElement("np"));
                after_bill.Add(new XElement("line", "-"));
                after_bill.Add(new XElement("np"));

                if(data.customer != null)
                {
                    // The card number prints only when the first discount card has a non-empty
                    // number. The customer's rank always prints, and is blank when absent.
                    var tmp = data.customer.discountCards?.FirstOrDefault()?.ids.number;
                    if(!string.IsNullOrEmpty(tmp))
                    {
                        after_bill.Add(new XElement("pair",
                            new XAttribute("left", "Номер карты"),
                            new XAttribute("right", data.customer.discountCards?.FirstOrDefault()?.ids.number)));
                    }

                    after_bill.Add(new XElement("pair",
                        new XAttribute("left", "Уровень клиента"),
                        new XAttribute("right", data.customer?.customFields?.rank ?? "")));
                }

                if (data.response != null)
                {
                    // Both figures come from the entry whose balance type systemName equals
                    // balance_name, and default to 0 when no entry matches. "May be accrued" shows
                    // earnedAmount and "available to write off" shows
                    // availableAmountForCurrentOrder.
                    var canBeWithdraw = data.response?.order?.bonusPointsInfoPerBalanceType?.FirstOrDefault(x => x.balanceType.ids.systemName == Settings.Default.balance_name)?.availableAmountForCurrentOrder ?? 0;
                    var earned = data.response?.order?.bonusPointsChanges?.FirstOrDefault(x => x.balanceType.ids.systemName == Settings.Default.balance_name)?.earnedAmount ?? 0;

                    after_bill.Add(new XElement("pair",
                        new XAttribute("left", "Может быть начислено"),
                        new XAttribute("right", earned)));
                    
                    after_bill.Add(new XElement("pair",
                        new XAttribute("left", "Доступно к списанию"),
                        new XAttribute("right", canBeWithdraw)));
                }

                after_bill.Add(new XElement("line", "-"));

                PluginContext.Log.Info("Printing: " + JsonConvert.SerializeObject(after_bill));
                return new ChequeExtensions() { AfterFooter = after_bill };
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Adds a block below the fiscal cheque for orders with stored data. It shows the card
        /// number and rank as on the bill, then earned, spent and a final balance when both a
        /// response and a customer are stored.
        /// </summary>
        private ShortenedChequeExtensions CashChequePrinting(Guid orderId)
        {
            try
            {
                PluginContext.Log.Info("CashChequePrinting " + orderId);
                var data = Storage.GetData(orderId);
                if (data == null)
                {
                    return null;
                }

                var order = PluginContext.Operations.GetOrderById(orderId);
                PluginContext.Log.Info(string.Format("Current state is {0}", data.state));

                PluginContext.Log.Info(JsonConvert.SerializeObject(data));


                var after_payment = new XElement("left");
                after_payment.Add(new XElement("np"));
                after_payment.Add(new XElement("line", "-"));
                after_payment.Add(new XElement("np"));

                if(data.customer != null)
                {
                    var tmp = data.customer?.discountCards?.FirstOrDefault()?.ids.number;
                    if(!string.IsNullOrEmpty(tmp))
                    {
                        after_payment.Add(new XElement("pair",
                            new XAttribute("left", "Номер карты"),
                            new XAttribute("right", data.customer?.discountCards?.FirstOrDefault()?.ids.number)));
                    }

                    after_payment.Add(new XElement("pair",
                        new XAttribute("left", "Уровень клиента"),
                        new XAttribute("right", data.customer?.customFields?.rank ?? "")));
                }

                if (data.response != null && data.customer != null)
                {
                    var spent = data.response?.order?.bonusPointsChanges?.FirstOrDefault(x => x.balanceType.ids.systemName == Settings.Default.balance_name)?.spentAmount ?? 0;
                    var earned = data.response?.order?.bonusPointsChanges?.FirstOrDefault(x => x.balanceType.ids.systemName == Settings.Default.balance_name)?.earnedAmount ?? 0;

                    after_payment.Add(new XElement("pair",
                        new XAttribute("left", "Начислено"),
                        new XAttribute("right", earned)));

                    after_payment.Add(new XElement("pair",
                        new XAttribute("left", "Списано"),
                        new XAttribute("right", spent)));

                    // The balance is chosen in this order: the response balance named
                    // balance_name, then the response's first balance, then the first balance
                    // stored with the order data.
                    var balance = data.response?.balances?.FirstOrDefault(a => a.systemName == Settings.Default.balance_name);

                    if(balance == null)
                    {
                        balance = data.response?.balances?.FirstOrDefault();

                        if (balance == null)
                        {
                            balance = data.balances?.FirstOrDefault();
                        }
                    }

                    if (balance != null)
                    {
                        // The final balance is computed here as available plus earned minus spent.
                        // Example: available 500, earned 30, spent 100 prints 430.
                        after_payment.Add(new XElement("pair",
                            new XAttribute("left", "Итоговый баланс"),
                            new XAttribute("right", balance.available + earned - spent)));
                    }
                }
                
                after_payment.Add(new XElement("line", "-"));

                PluginContext.Log.Info("Printing: " + JsonConvert.SerializeObject(after_payment));
                return new ShortenedChequeExtensions() { AfterCheque = after_payment };
            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }
       

        /// <summary>
        /// Asks for a promo code, stores it on the order's record (creating the record when there
        /// is none), and evaluates it through UpdatePrecheque. Only a first coupon status of
        /// "CanBeUsed" keeps both the code and the new response. Any other status, including no
        /// response at all, shows the mapped error and clears the code. The record is saved either
        /// way.
        /// </summary>
        void PromocodeClick((IOrder order, IOperationService operationService, IViewManager viewManager) ctx)
        {
            var promo = ctx.viewManager.ShowKeyboard("Введите промокод", "");
            if (!string.IsNullOrEmpty(promo))
            {
                var data = Storage.GetData(ctx.order.Id);
                if (data == null)
                {
                    Storage.AddData(new StorageData { orderId = ctx.order.Id, promocode = promo }, true);
                    // The record is read back from Storage so that the later changes apply to the
                    // instance Storage returns.
                    data = Storage.GetData(ctx.order.Id);
                }
                else
                {
                    data.promocode = promo;
                }

                var resp = Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(ctx.order.Id), false);

                PluginContext.Log.Info("Coupon status: " + resp?.order.couponsInfo?.FirstOrDefault()?.coupon?.status);

                if (resp?.order.couponsInfo?.FirstOrDefault()?.coupon?.status != "CanBeUsed")
                {
                    ctx.viewManager.ShowErrorPopup(Helper.GetError(resp?.order.couponsInfo?.FirstOrDefault()?.coupon?.status));
                    data.promocode = null;
                }
                else
                {
                    PluginContext.Operations.AddNotificationMessage("Промокод успешно применен", "MINDBOX");
                    data.response = resp;
                }

                Storage.Save(ctx.order.Id);
            }
        }

        /// <summary>
        /// The returned bool is this handler's answer to the host. It is true only when
        /// Helper.FindClient finds a client by the swiped Track2, and false otherwise, including
        /// when an exception occurs.
        /// </summary>
        bool OrderEditCardSlided((CardInputDialogResult, IOrder, IOperationService, IViewManager) ctx)
        {
            try
            {
                PluginContext.Log.Info("OrderEditCardSlided " + ctx.Item1.Track2);
                if (Helper.FindClient(ctx.Item2.Id, ctx.Item4, ctx.Item3, ctx.Item1.Track2))
                {
                    return true;
                }
                return false;
            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Shows the customer attached to the order. When there is no record, or no customer ids,
        /// it first runs an interactive client search, and it stops if a record still does not
        /// exist. Payment types are refreshed only while the order is not in Bill status.
        /// </summary>
        void MindBoxClick((IOrder, IOperationService, IViewManager) ctx) // SHOW INFORMATION ABOUT USER
        {

            PluginContext.Log.InfoFormat("MindBoxClick");
            var data = Storage.GetData(ctx.Item1.Id);
            // Logs an empty object instead of null when no record exists.
            PluginContext.Log.Info("Data in storage : " + JsonConvert.SerializeObject(data == null ? new { } : data));
            if (data == null || data?.customer?.ids == null)
            {
                Helper.FindClient(ctx.Item1.Id, ctx.Item3, ctx.Item2);
                data = Storage.GetData(ctx.Item1.Id);
                if (data == null) { return; }
            }
           
            Helper.ShowMemberInfo(ctx.Item1.Id, ctx.Item3, ctx.Item2);

            if (ctx.Item1.Status != OrderStatus.Bill)
            {
                Helper.SetPaymentTypes(ctx.Item2, DiscountType, BonusType, ctx.Item1.Id, ctx.Item3);
            }
        }

        /// <summary>
        /// Delivery orders that have an OriginName are left untouched. Other delivery orders go
        /// through Helper.HandleDelivery first, and every order that is not skipped then has its
        /// payment types set.
        /// </summary>
        void NavigatingOnPaymentScreen((IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) ctx)
        {
            PluginContext.Log.Info("NavigatingOnPaymentScreen " + ctx.Item1.Id.ToString());
            if (ctx.Item1 is IDeliveryOrder deliveryOrder)
            {
                if(deliveryOrder.OriginName != null)
                {
                    PluginContext.Log.Info("Origin name is not null");
                    return;
                }

                Helper.HandleDelivery(ctx.Item1, ctx.Item3, ctx.Item4);
            }

            Helper.SetPaymentTypes(ctx.Item3, DiscountType, BonusType, ctx.Item1.Id, ctx.Item4);
        }

        /// <summary>
        /// Serves the local HTTP API at paths orders/{id}/{action}, where the action is checkin,
        /// loyalty or paymentLimits. Methods other than POST, GET and DELETE, and paths that do not
        /// start with "orders", get 204 with no body. A wrong number of path parts or an unknown
        /// action gets 400, and any exception gets 500 with its message.
        /// </summary>
        private void Server_ProcessRequest(HttpListenerContext context)
        {
            var request = context.Request;

            var response = context.Response;

            try
            {
                PluginContext.Log.Info("Request: " + request.HttpMethod + " " + request.RawUrl);
                if (request.HttpMethod == "POST" || request.HttpMethod == "GET" || request.HttpMethod == "DELETE")
                {
                    using (StreamReader reader = new StreamReader(request.InputStream))
                    {
                        // Example: "/orders/abc/checkin/" trims to "orders/abc/checkin", which
                        // splits into exactly three parts: the literal, the order id and the
                        // action.
                        var path = request.RawUrl.Trim('/');
                        var text = reader.ReadToEnd();

                        PluginContext.Log.Info("Path: " + path);
                        PluginContext.Log.Info(text);
                        if (path.StartsWith("orders"))
                        {
                            var elements = path.Split('/');
                            if (elements.Length != 3)
                            {
                                SendAnswer(response, 400, new { value = "Неизвестная команда" });
                                return;
                            }

                            var order_id = elements[1];
                            var action = elements[2];

                            PluginContext.Log.Info("Action: " + action + " orderId: " + order_id);

                            switch (action)
                            {
                                case "checkin":
                                    {
                                        if(request.HttpMethod == "POST")
                                        {
                                            // Value is a phone or card number. A leading + is
                                            // removed before PhoneValidator decides whether to
                                            // look up by formatted phone or by card.
                                            var phone = JsonConvert.DeserializeObject<CheckinRequest>(text).Value;

                                            phone = phone?.TrimStart('+');

                                            string error = null;
                                            var result = PhoneValidator.IsPhoneNumber(phone) 
                                                ? MindBox.CheckCustomer(PhoneValidator.FormatPhoneNumber(phone), out error)
                                                : MindBox.CheckCustomerCard(phone, out error);

                                            // A service error text becomes a 500. A non-Success
                                            // status, or a NotFound customer, becomes a 200 with a
                                            // not-found message, so callers must read the body to
                                            // tell a check-in from a miss.
                                            if (!string.IsNullOrEmpty(error))
                                            {
                                                SendAnswer(response, 500, new { value = error });
                                                return;
                                            }

                                            if (result.status != "Success" || result.customer?.processingStatus == "NotFound")
                                            {
                                                SendAnswer(response, 200, new { value = "Гость не найден" });
                                                return;
                                            }

                                            // The steps run in order: store the customer and
                                            // balances, refresh the precheque response, save, then
                                            // set payment types. Success is answered with 204.
                                            Helper.AddOrReplaceStorageData(result.customer, result.balances, Guid.Parse(order_id), true, PluginContext.Operations);

                                            var data = Storage.GetData(Guid.Parse(order_id));
                                            data.response = Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(Guid.Parse(order_id)), false);
                                            Storage.Save(Guid.Parse(order_id));

                                            Helper.SetPaymentTypes(PluginContext.Operations, DiscountType, BonusType, Guid.Parse(order_id), null);

                                            SendAnswer(response, 204, null);
                                        }
                                        else
                                        {
                                            // Any checkin call that is not a POST detaches the
                                            // guest: the record is removed, the discount cleared,
                                            // the bonus payment type set to zeros, and the host
                                            // client removed under the default_pin user. The
                                            // record is read before removal because its client id
                                            // is needed at the end.
                                            var data = Storage.GetData(Guid.Parse(order_id));
                                            Storage.RemoveData(Guid.Parse(order_id), true);

                                            Helper.ClearDiscount(PluginContext.Operations, PluginContext.Operations.GetOrderById(Guid.Parse(order_id)));
                                            Helper.SetType(BonusType, Guid.Parse(order_id), 0, 0, 0, PluginContext.Operations);

                                            PluginContext.Operations.RemoveOrderClient(PluginContext.Operations.GetOrderById(Guid.Parse(order_id)), PluginContext.Operations.GetClientById(data.client), PluginContext.Operations.AuthenticateByPin(Settings.Default.default_pin));
                                            SendAnswer(response, 204, null);
                                        }
                                        return;
                                    }

                                case "loyalty":
                                    {
                                        // Refreshes and saves the order's data, then reports one
                                        // bonus item whose total is the available balance, with a
                                        // new random worker id on each call. No stored data gives
                                        // 204, and no balance gives 200 with an empty list.
                                        var data = Storage.GetData(Guid.Parse(order_id));
                                        if (data == null)
                                        {
                                            SendAnswer(response, 204, null);
                                            return;
                                        }
                                        data.response = Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(Guid.Parse(order_id)), false);

                                        Helper.SetPaymentTypes(PluginContext.Operations, DiscountType, BonusType, Guid.Parse(order_id), null);

                                        Storage.Save(Guid.Parse(order_id));

                                        var balance = data.response?.balances?.FirstOrDefault(a => a.systemName == Settings.Default.balance_name);
                                        if(balance == null)
                                        {
                                            balance = data.response?.balances?.FirstOrDefault();

                                            if (balance == null)
                                            {
                                                balance = data.balances?.FirstOrDefault();
                                            }
                                        }

                                        if(balance == null)
                                        {
                                            PluginContext.Log.Info("Не найден баланс " + Settings.Default.balance_name);
                                            SendAnswer(response, 200, new { items = new string[0], list = new List<object>() });
                                            return;
                                        }
                                        SendAnswer(response, 200, new { items = new string[0], list = new List<object>() { new { worker = Guid.NewGuid(), vidname = "Бонусы", total = balance.available } } });
                                        return;
                                    }

                                case "paymentLimits":
                                    {
                                        var data = Storage.GetData(Guid.Parse(order_id));
                                        if (data == null)
                                        {
                                            SendAnswer(response, 204, null);
                                            return;
                                        }
                                        // amount is JSON null when there is no response or no
                                        // matching balance type.
                                        SendAnswer(response, 200, new { amount = data.response?.order?.bonusPointsInfoPerBalanceType?.FirstOrDefault(x => x.balanceType?.ids.systemName == Settings.Default.balance_name)?.availableAmountForCurrentOrder });
                                        return;
                                    }

                                default:
                                    SendAnswer(response, 400, new { value = "Неизвестная команда" });
                                    return;
                            }
                        }

                        // Paths that do not start with "orders" end here with 204.
                        SendAnswer(response, 204, null);
                        return;
                    }
                }

                SendAnswer(response, 204, null);
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
                SendAnswer(response, 500, new { value = e.Message });
            }
        }

        /// <summary>
        /// Sets the status code and, when a body is given, writes it as one line of UTF-8 JSON. The
        /// output stream is closed in every case, and a null body means an empty response. Failures
        /// are logged and not rethrown.
        /// </summary>
        private void SendAnswer(HttpListenerResponse response, int code, object resp)
        {
            try
            {
                PluginContext.Log.Info("HTTP CODE: " + code + ", BODY: " + (resp == null ? "null" : JsonConvert.SerializeObject(resp)));
                response.StatusCode = code;

                if (resp != null)
                {
                    response.Headers.Add("Content-Type", "application/json");
                    using (var sw = new StreamWriter(response.OutputStream, System.Text.Encoding.UTF8))
                    {
                        sw.WriteLine(JsonConvert.SerializeObject(resp));
                    }
                }

                response.OutputStream.Close();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Retries records left offline. OfflineConfirm records get a status change sent through
        /// MindBox.ChangeState, and OfllineCheque records are resent through Helper.Offline.
        /// Success moves a record to Confirmed, while an error keeps it in the same state for the
        /// next run. Each record is saved separately, and a failure on one does not stop the
        /// others.
        /// </summary>
        public void Callback(object state)
        {
            try
            {
                var datas = Storage.GetData(State.OfflineConfirm);
                foreach(var data in datas)
                {
                    try
                    {
                        string error;
                        // The order is identified only by its id, sent as externalId, together
                        // with the fixed line status string shown.
                        MindBox.ChangeState(new ChangeStatusRequest
                        {
                            order = new Order { ids = new Ids { externalId = data.orderId.ToString() } },
                            orderLinesStatus = "braratroPaid"
                        }, out error);

                        if(string.IsNullOrEmpty(error))
                        {
                            data.state = State.Confirmed;
                        }
                        else
                        {
                            data.state = State.OfflineConfirm;
                        }

                        Storage.Save(data.orderId);
                    }
                    catch(Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                }

                datas = Storage.GetData(State.OfllineCheque);
                foreach (var data in datas)
                {
                    try
                    {
                        string error;
                        Helper.Offline(data, out error);

                        if (string.IsNullOrEmpty(error))
                        {
                            data.state = State.Confirmed;
                        }
                        else
                        {
                            data.state = State.OfllineCheque;
                        }

                        Storage.Save(data.orderId);
                    }
                    catch(Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                }
            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Acts only on the main terminal and only for Closed orders. It first calls Helper.Payment
        /// synchronously, then on a background task updates the stored state. Confirmed and
        /// Cancelled records are left as they are. It always returns null, so nothing is added to
        /// the cheque.
        /// </summary>
        public ShortenedChequeExtensions CloseMindboxOrder(IOrder order)
        {
            try
            {
                if (!PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                {
                    return null;
                }

                PluginContext.Log.Info($"CloseMindboxOrder for order #{order.Number} - {order.Id}, state: {order.Status}");
                switch (order.Status)
                {
                    case OrderStatus.Closed:
                        {

                            var data = Storage.GetData(order.Id);
                            PluginContext.Log.Info("Data is " + JsonConvert.SerializeObject(data));

                            // Orders without data or a customer still go on to Helper.Payment,
                            // because this terminal already passed the main-terminal test above.
                            if (data == null || data.customer == null)
                            {
                                if (!PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                                {
                                    return null;
                                }
                            }

                            Helper.Payment(order, null);

                            // The state change and the saves run on a thread-pool task. The
                            // finally block saves the whole store even when data is null.
                            Task.Run(() =>
                            {
                                try
                                {
                                    if (data != null)
                                    {
                                        if (data.state == State.Confirmed || data.state == State.Cancelled)
                                        {
                                            return;
                                        }

                                        // A Payment state becomes Confirmed. Any other pending
                                        // state becomes OfllineCheque, which Callback resends
                                        // every minute.
                                        if(data.state == State.Payment)
                                        {
                                            PluginContext.Log.Info("Commit transaction");
                                            data.state = State.Confirmed;
                                        }
                                        else
                                        {
                                            data.state = State.OfllineCheque;
                                        }
                                        Storage.Save(data.orderId);
                                    }
                                }
                                catch (Exception e)
                                {
                                    PluginContext.Log.Error(e.ToString());
                                }
                                finally
                                {
                                    Storage.Save();
                                }
                            });

                            return null;
                        }
                }

                return null;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Holds the latest screen from the ScreenChanged subscription, shared statically.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        public void OnNext(IScreen screen) => CurrentScreen = screen;

        /// <summary>
        /// This menu action asks for a phone number, looks the customer up by the formatted number,
        /// and stops on an error text or an error in the response. Otherwise it runs the SMS check
        /// and shows the member's info.
        /// </summary>
        public void FindClient((IViewManager, IReceiptPrinter) ctx)
        {
            var result = Dialog.ShowPhoneDialog(ctx.Item1, "Регистрация", "Введите номер телефона");
            if(result.Phone == null)
            {
                return;
            }

            var customer_result = MindBox.CheckCustomer(PhoneValidator.FormatPhoneNumber(result.Phone), out string error);

            if(!Helper.CheckError(ctx.Item1, error))
            {
                return;
            }

            if(!Helper.CheckError(ctx.Item1, customer_result))
            {
                return;
            }

            Helper.CheckSms(customer_result, ctx.Item1);
            Helper.ShowMemberInfo(customer_result, ctx.Item1);
        }

        public void RegisterAction((IViewManager, IReceiptPrinter) ctx)
        {
            var result = Dialog.ShowPhoneDialog(ctx.Item1, "Регистрация", "Введите номер телефона");
            var number = result.Phone;
            if (number == null)
            {
                return;
            }

            var customer_result = MindBox.CheckCustomer(PhoneValidator.FormatPhoneNumber(number), out string error);

            if(!Helper.CheckError(ctx.Item1, error))
            {
                return;
            }

            // A NotFound customer is registered and a success message is posted. Any other result
            // goes through the error check, the SMS check and ExistCustomer.
            if (customer_result.customer?.processingStatus == "NotFound")
            {
                if(RegisterCustomer(number, ctx.Item1))
                {
                    PluginContext.Operations.AddNotificationMessage("Пользователь успешно зарегистрирован", "Mindbox");
                }
            }
            else
            {
                if(!Helper.CheckError(ctx.Item1, customer_result))
                {
                    return;
                }

                Helper.CheckSms(customer_result, ctx.Item1);
                ExistCustomer(ctx.Item1, customer_result, number);
            }
        }

        public static void ExistCustomer(IViewManager vm, CustomerResponse customer_result, string phone)
        {
            // A null isMobilePhoneConfirmed counts as unconfirmed, so the phone confirmation flow
            // runs.
            if (!(customer_result.customer.isMobilePhoneConfirmed ?? false))
            {
                Helper.ConfirmPhone(vm, phone, true);
            }
            else
            {
                Helper.ShowMemberInfo(customer_result, vm);
            }
        }

        /// <summary>
        /// Returns true only when the service reports processingStatus "Created" and the follow-up
        /// phone confirmation succeeds. Every error is shown through Helper.CheckError and gives
        /// false.
        /// </summary>
        public static bool RegisterCustomer(string phone, IViewManager vm)
        {
            var response = MindBox.RegisterCustomer(phone, out string error);
            
            if(!Helper.CheckError(vm, error))
            {
                return false;
            }

            if(!Helper.CheckError(vm, response))
            {
                return false;
            }

            if (response.customer.processingStatus == "Created")
            {
                return Helper.ConfirmPhone(vm, phone, false);
            }
            else
            {
                Helper.CheckError(vm, "Ошибка при регистрации");
                return false;
            }
        }

        /// <summary>
        /// Releases the registrations newest first, then shuts down the UI dispatcher.
        /// </summary>
        public void Dispose()
        {
            while(subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }

            ShutdownUiDispatcher();
        }

        /// <summary>
        /// When the process has no WPF Application, one is started on a new STA thread, and this
        /// call blocks until its Startup event fires, so the dispatcher is running before the
        /// constructor goes on. OnExplicitShutdown keeps it alive with no windows open, and the
        /// handler unsubscribes itself after signalling.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null) { return; }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var thread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };

                    app.Startup += startupHandler;
                    app.Run();
                });

                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                uiThreadStartedSignal.WaitOne();
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // The shutdown is queued on the dispatcher instead of running on the calling thread.
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Errors and completion from the observed streams are ignored.
        /// </summary>
        public void OnError(Exception error) { } 
        public void OnCompleted() { }

        /// <summary>
        /// Delivery-order changes do nothing here; closed delivery orders arrive through the
        /// order-change stream below.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IDeliveryOrder> value)
        {
        }

        /// <summary>
        /// Closed orders are passed to CloseMindboxOrder, except delivery orders that have an
        /// OriginName or an ExternalNumber. ReferenceLoopHandling.Ignore lets the order be logged
        /// even though its object graph contains cycles.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> ctx)
        {
            if(ctx.Entity?.Status == OrderStatus.Closed)
            {
                if (ctx.Entity is IDeliveryOrder deliveryOrder)
                {
                    if(ctx.Entity.OriginName == null && string.IsNullOrEmpty(deliveryOrder.ExternalNumber))
                    {
                        PluginContext.Log.Info("We have delivery order to close: " + JsonConvert.SerializeObject(ctx.Entity, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                        CloseMindboxOrder(ctx.Entity);
                    }
                }
                else
                {
                    PluginContext.Log.Info("We have order to close: " + JsonConvert.SerializeObject(ctx.Entity, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                    CloseMindboxOrder(ctx.Entity);
                }
            }
        }
    }
}
