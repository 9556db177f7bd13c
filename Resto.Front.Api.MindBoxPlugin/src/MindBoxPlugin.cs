/*
 * Links orders at the front terminal to a loyalty customer through the MindBox and Helper classes,
 * and keeps the state for each order in Storage. The constructor wires up plugin menu buttons,
 * order-screen buttons, notification handlers, two payment processors, external sync operations, a
 * small HTTP server and timers. It pushes each disposable handle onto a stack, which Dispose
 * unwinds in reverse. A customer is found by card swipe, by a button, by an HTTP checkin or by the
 * external Checkin operation; a precheque is then computed and stored, and payment types are set.
 * Receipts print bonus lines from the stored response, and closing an order moves its stored state
 * to Confirmed or to an offline state, which a one-minute timer retries.
 */
using Resto.Front.Api.MindBoxPlugin.Helpers;
using Resto.Front.Api.GarvaVex;
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Payments;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Resto.Front.Api;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Cheques;
using System.Xml.Linq;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.MindBoxPlugin.Logger;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI.Assortment;
using Resto.Front.Api.UI.Templated;

namespace Resto.Front.Api.MindBoxPlugin
{
    /// <summary>
    /// The class is the plugin itself (IFrontPlugin) and also observes the screen, delivery-order
    /// and order change streams through the IObserver implementations near the end of the class.
    /// </summary>
    [PluginLicenseModuleId(21044018)]
    public class MindBoxPlugin : IFrontPlugin, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IDeliveryOrder>>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Static, and also registered with the host in the constructor; each construction of the
        /// plugin overwrites it with a new processor.
        /// </summary>
        private static MindBoxPaymentProcessor bonusPaymentProcessor;

        /// <summary>
        /// One logger is shared by all instances and by the static members, and it is named after
        /// the class.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(MindBoxPlugin));

        /// <summary>
        /// Evaluated on every access, with no caching: it returns the first discount type whose
        /// Name equals the discount_type setting, or null when none matches.
        /// </summary>
        public static IDiscountType DiscountType => PluginContext.Operations.GetDiscountTypes()
            .FirstOrDefault(x => x.Name == Properties.Settings.Default.discount_type);

        /// <summary>
        /// This property and the next re-query the active payment types on every read, using a
        /// fixed name filter, and yield null when the host returns none. A null here only causes a
        /// warning at startup, but a null CPQRPaymentType decides whether card-swipe dialogs are
        /// shown.
        /// </summary>
        public static IPaymentType BonusType => PluginContext.Operations.GetActivePaymentTypes("MindBoxBonus").FirstOrDefault();
        public static IPaymentType CPQRPaymentType => PluginContext.Operations.GetActivePaymentTypes("CPQR").FirstOrDefault();
        /// <summary>
        /// Created in the constructor and pushed onto subscriptions only if Start succeeds, so
        /// Dispose stops it only in that case.
        /// </summary>
        private HttpServer server;
        /// <summary>
        /// Assigned only when the send_menu setting is on; its callback decides once a minute
        /// whether the daily menu upload is due.
        /// </summary>
        private Timer timer;

        public MindBoxPlugin()
        {
            // Dispatcher setup runs first and its failure is only logged, so the rest of
            // initialization still runs; dialogs shown later depend on Application.Current
            // existing.
            try
            {
                InitializeUiDispatcher();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on UI dispatcher initialization", ex);
            }
            // The stack must exist before anything is pushed; Dispose pops it, so handles are
            // released in the reverse order of registration.
            subscriptions = new Stack<IDisposable>();

            // Settings are logged before any wiring, so the configuration reaches the log even
            // when a later step throws.
            LogSettings();

            try
            {
                // Each button handle is kept so that Dispose removes the button from the plugins
                // menu.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Mindbox - регистрация пользователя", RegisterAction));
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Mindbox - поиск пользователя", FindClient));
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Mindbox - выгрузка меню", SendMenu));
                // These three subscriptions deliver to this class's OnNext/OnError/OnCompleted
                // overloads; the overload that runs is chosen by the stream's element type.
                subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.DeliveryOrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
                // On cafe session closing, every stored entry is removed and the empty store is
                // persisted, so stored loyalty state does not outlive the session.
                subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(ctx =>
                {
                    Storage.RemoveAllData();
                    Storage.Save();
                }));

                // When an order is split across cash registers, each resulting order id gets a
                // StorageData built from the source order's fields, so the customer, balances and
                // precheque follow every part. If the source order has no stored data, nothing
                // happens.
                subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(ctx =>
                {
                    var data = Storage.GetData(ctx.Item1.Id);
                    if (data != null)
                    {
                        foreach (var id in ctx.Item2)
                        {
                            // Local changes pass true as the second argument; data that arrives
                            // through the Sync external operation is added with false.
                            Storage.AddData(new StorageData
                            {
                                orderId = id,
                                authorized = data.authorized,
                                balances = data.balances,
                                client = data.client,
                                customer = data.customer,
                                promocode = data.promocode,
                                response = data.response,
                                state = data.state,
                                transaction = data.transaction,
                                withdraw = data.withdraw,
                                withdrawamount = data.withdrawamount
                            }, true);
                        }
                    }
                }));

                // The delivery edit screen gets the same MINDBOX action; the first three items of
                // the context tuple are repacked into the shape MindBoxClick takes.
                PluginContext.Operations.AddButtonToDeliveryOrderEditScreen(
                    "MINDBOX", 
                    false, true,
                    ctx => MindBoxClick((ctx.Item1, ctx.Item2, ctx.Item3)));

                // The order edit screen buttons: MINDBOX finds or shows the customer and sets
                // payment types, and the second button applies a promo code.
                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("MINDBOX", ctx => MindBoxClick(ctx)));
                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("ПРОМОКОД", ctx => PromocodeClick(ctx)));
                // Card swipes on the order edit screen are routed here; the handler returns
                // whether a client was found.
                subscriptions.Push(PluginContext.Notifications.OrderEditCardSlided.Subscribe(OrderEditCardSlided));

                // On storno, Helper.ReturnPayment reverses the loyalty payment; errors are logged
                // and swallowed so that no exception escapes into the notification stream.
                subscriptions.Push(PluginContext.Notifications.OrderStorned.Subscribe(ctx =>
                {
                    try
                    {
                        var order = ctx.Item1;
                        _logger.InfoOrder("Order storned", order);
                        Helper.ReturnPayment(order);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder("Error on order storned", ctx.Item1, ex);
                    }
                }));

                // Runs before the payment screen opens, so payment types reflect the latest
                // precheque.
                subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingOnPaymentScreen));

                // The server is started inside its own try: a port that cannot be bound only logs
                // an error, and the plugin keeps running without the HTTP endpoints.
                try
                {
                    server = new HttpServer(20);
                    server.ProcessRequest += Server_ProcessRequest;
                    server.Start(Properties.Settings.Default.server_port);
                    subscriptions.Push(server);
                    
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error on start http-server on {Properties.Settings.Default.server_port} port", ex);
                }

                // The bonus processor is also kept in the static field; the discount processor is
                // registered without any other reference.
                bonusPaymentProcessor = new MindBoxPaymentProcessor();
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(bonusPaymentProcessor));
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(new MindBoxDiscountPaymentProcessor()));
                // The cheque handlers return extra markup appended to printed receipts, or null to
                // leave a receipt unchanged.
                subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrinting));
                subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting));

                // Sync external operation: another terminal sends a serialized StorageData, and
                // the local entry for that order is replaced wholesale (remove, then add) and
                // persisted. The terminal is looked up only for the log line, and the empty string
                // is the entire reply.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(typeof(MindBoxPlugin).Namespace, "Sync", (args) =>
                {
                    var terminal = PluginContext.Operations.GetTerminalById(args.Item4);
                    var data = JsonConvert.DeserializeObject<StorageData>(args.Item1);
                    _logger.InfoOrder($"Got data from {terminal.Name}: {args.Item1}", data.orderId);
                    Storage.RemoveData(data.orderId, false);
                    Storage.AddData(data, false);
                    Storage.Save();
                    return "";
                }));

                // SyncDeleted takes an order id string; Guid.Parse throws on malformed input, and
                // that exception leaves the handler.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(typeof(MindBoxPlugin).Namespace, "SyncDeleted", (args) =>
                {
                    var terminal = PluginContext.Operations.GetTerminalById(args.Item4);
                    var id = Guid.Parse(args.Item1);
                    _logger.InfoOrder($"Got data from {terminal.Name}: {args.Item1}", id);
                    Storage.RemoveData(id, false);
                    Storage.Save();
                    return "";
                }));

                // Offline retry timer: Callback fires at once (due time zero) and then every
                // minute. Pushing the Timer lets Dispose stop the retries.
                subscriptions.Push(new Timer(new TimerCallback(Callback), null, TimeSpan.FromSeconds(0), TimeSpan.FromMinutes(1)));

                // These ServicePointManager settings are process-wide and apply to every
                // ServicePoint-based HTTP call in the process; assigning Tls12 leaves it as the
                // only enabled protocol.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // Adds a validation callback that accepts a server certificate only when no SSL
                // policy errors are reported.
                System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                // The point id comes from the host restaurant's CrmId and stays null when CrmId is
                // null.
                MindBox.PointId = PluginContext.Operations.GetHostRestaurant().CrmId?.ToString();

                // Only logging; a missing bonus or CPQR payment type does not stop initialization.
                if (BonusType == null)
                {
                    _logger.Warn("BonusType is not defined");
                }
                else
                {
                    _logger.Info($"BonusType: {BonusType.Name} ({BonusType.Id})");
                }

                if (CPQRPaymentType == null)
                {
                    _logger.Warn("CPQRPaymentType is not defined");
                }
                else
                {
                    _logger.Info($"CPQRPaymentType: {CPQRPaymentType.Name} ({CPQRPaymentType.Id})");
                }

                // With send_menu on, the first check runs one minute after start; callback itself
                // limits sending to once a day.
                if (Properties.Settings.Default.send_menu)
                {
                    timer = new Timer(new TimerCallback(callback), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
                }

                // External operation in the LoyaltyExchange namespace; the JSON request and
                // response shapes are defined by Checkin.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(
                    "LoyaltyExchange",
                    "Checkin",
                    (ctx) => Checkin(ctx)));
            }
            catch (Exception ex)
            {
                // Any failure above is logged and rethrown, so the constructor fails instead of
                // leaving a partly wired plugin.
                _logger.Error("Error on plugin initialization", ex);
                throw;
            }
        }

        /// <summary>
        /// Writes every relevant setting into one log line. The secret key's value is never
        /// written, only whether it is blank, and any exception while reading settings is logged
        /// and ignored.
        /// </summary>
        void LogSettings()
        {
            try
            {
                _logger.Info($"Current settings: " +
                    $"server = {Properties.Settings.Default.server}, " +
                    $"endpoint = {Properties.Settings.Default.endpoint}, " +
                    $"secret_key = {(String.IsNullOrWhiteSpace(SettingsSecretWrapper.SecretKey) ? "<empty>" : "<hidden>")}, " +
                    $"{nameof(Properties.Settings.Default.X)} = {Properties.Settings.Default.X}, " +
                    $"{nameof(Properties.Settings.Default.Y)} = {Properties.Settings.Default.Y}, " +
                    $"product_id = {Properties.Settings.Default.product_id}, " +
                    $"balance_name = {Properties.Settings.Default.balance_name}, " +
                    $"{nameof(Properties.Settings.Default.send_sms_confirm)} = {Properties.Settings.Default.send_sms_confirm}, " +
                    $"payment_type = {Properties.Settings.Default.payment_type}, " +
                    $"{nameof(Properties.Settings.Default.server_port)} = {Properties.Settings.Default.server_port}, " +
                    $"{nameof(Properties.Settings.Default.disable_manual_input)} = {Properties.Settings.Default.disable_manual_input}, " +
                    $"{nameof(Properties.Settings.Default.time_sendProducts)} = {Properties.Settings.Default.time_sendProducts}, " +
                    $"{nameof(Properties.Settings.Default.last_send_products)} = {Properties.Settings.Default.last_send_products}, " +
                    $"discount_type = {Properties.Settings.Default.discount_type}, " +
                    $"{nameof(Properties.Settings.Default.send_product_id)} = {Properties.Settings.Default.send_product_id}, " +
                    $"brand = {Properties.Settings.Default.brand}, " +
                    $"products_server = {Properties.Settings.Default.products_server}, " +
                    $"{nameof(Properties.Settings.Default.send_menu)} = {Properties.Settings.Default.send_menu}, " +
                    $"send_menu_csvTextQualifier = {Properties.Settings.Default.send_menu_csvTextQualifier}, " +
                    $"send_menu_csvColumnDelimiter = {Properties.Settings.Default.send_menu_csvColumnDelimiter}", nameof(LogSettings));
            }
            catch (Exception ex)
            {
                _logger.Error("Error on log settings", ex, nameof(LogSettings));
            }
        }

        /// <summary>
        /// Handles the LoyaltyExchange Checkin operation. The first tuple item is the request JSON,
        /// and the result is always a JSON string: either an error object or the client, the
        /// balance and the maximum that can be applied to the order.
        /// </summary>
        private string Checkin((string, string, int, Guid) ctx)
        {
            _logger.Info("Checkin " + ctx.Item1, nameof(Checkin));
            try
            {
                var request = JsonConvert.DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);
                string phone = null;
                string card = null;
                // Only the exact type "phone" sends the identifier as a phone number; any other
                // value, including null, treats it as a card number.
                if (request.type == "phone")
                {
                    phone = request.identifier;
                }
                else
                {
                    card = request.identifier;
                }
                // The null view manager means no dialogs are shown. Success is judged from Storage
                // afterwards, not from FindClient's return value.
                Helper.FindClient(request.orderId, null, PluginContext.Operations, false, card, phone);
                var data = Storage.GetData(request.orderId);
                // With no customer stored, the reply is an error with an empty message; an
                // exception produces the same shape with the exception text.
                if (data?.customer == null)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        error = true,
                        error_message = ""
                    });
                }
                // Computes a fresh precheque from the current order and falls back to the stored
                // response when UpdatePrecheque returns null.
                var precheque = Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(request.orderId), false) ?? data.response;
                // Payment types are set on a background task after one second, so Checkin returns
                // its JSON without waiting for the order edit; failures there are only logged.
                Task.Run(() =>
                {
                    try
                    {
                        Thread.Sleep(1000);
                        PluginContext.Operations.TryEditCurrentOrder(callback =>
                        {
                            Helper.SetPaymentTypes(callback.Item2, data.orderId);
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder("Error on try edit current order", data.orderId, ex, nameof(Checkin));
                    }
                });

                // bonus is the available amount of the balance whose systemName equals
                // balance_name, and max_to_apply is that balance type's
                // availableAmountForCurrentOrder; either is null when no entry matches. For
                // example, a matching balance with available 150 gives bonus 150. sms_confirmation
                // and discount are fixed values.
                return JsonConvert.SerializeObject(new
                {
                    client = new
                    {
                        surname = data.customer.lastName,
                        name = data.customer.firstName,
                        birthday = data.customer.birthDate,
                        phone = data.customer.mobilePhone
                    },
                    balance = new
                    {
                        bonus = data.balances?.FirstOrDefault(x => x.systemName == Properties.Settings.Default.balance_name)?.available,
                        max_to_apply = precheque?.order?.bonusPointsInfoPerBalanceType?.FirstOrDefault(x => x.balanceType?.ids.systemName == Properties.Settings.Default.balance_name)?.availableAmountForCurrentOrder,
                        sms_confirmation = false
                    },
                    discount = 0
                });
            }
            catch (Exception ex)
            {
                _logger.Error("Error on checkin", ex, nameof(Checkin));
                return JsonConvert.SerializeObject(new
                {
                    error = true,
                    error_message = ex.Message
                });
            }
        }

        /// <summary>
        /// Timer callback for the menu upload. It sends at most once per calendar day: the date of
        /// last_send_products must be before today, and the current time of day must be past
        /// time_sendProducts. Example: last sent yesterday at 10:05, time_sendProducts 09:00, now
        /// 09:30 today, so it sends.
        /// </summary>
        private void callback(object state)
        {
            if (DateTime.Now.Date > Properties.Settings.Default.last_send_products.Date)
            {
                if (DateTime.Now.TimeOfDay > Properties.Settings.Default.time_sendProducts)
                {
                    _logger.Info("Sending products", nameof(callback));
                    // The timestamp is saved before sending, so a failed upload is not retried
                    // until the next day.
                    Properties.Settings.Default.last_send_products = DateTime.Now;
                    Properties.Settings.Default.Save();
                    SendMenu((null, null));
                }
            }
        }

        /// <summary>
        /// Builds the menu as CSV lines, saves a timestamped copy in the plugin data directory,
        /// then uploads the joined text. Also used as a menu button handler, and is called with
        /// (null, null) from the timer because the context is never read. Errors are logged only.
        /// </summary>
        private void SendMenu((IViewManager, IReceiptPrinter) ctx)
        {
            try
            {
                _logger.Info("Sending menu", nameof(SendMenu));
                var menu = PluginContext.Operations.GetHierarchicalMenu();
                var lines = new List<string>();
                // Defaults to a semicolon only when the setting is null.
                var columnDelimiter = Properties.Settings.Default.send_menu_csvColumnDelimiter ?? ";";
                // Header row: the product_id setting is the first column name and is also appended
                // to "Categories".
                lines.Add($"{Properties.Settings.Default.product_id}{columnDelimiter}Name{columnDelimiter}" +
                    $"Description{columnDelimiter}Categories{Properties.Settings.Default.product_id}{columnDelimiter}Price");
                // Appends one line per product, walking the whole menu depth-first from the top
                // level.
                Sync(menu.ProductGroups, menu.Products, null, Properties.Settings.Default.send_menu_csvTextQualifier, columnDelimiter, ref lines);
                // The file name carries the current time as ddMMyyyyHHmmss, so each run writes a
                // new file.
                File.WriteAllLines(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "products" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".csv"), lines.ToArray());
                // Lines are joined with CRLF; Aggregate would throw on an empty list, but the
                // header row is always present.
                MindBox.SendMenu(lines.Aggregate((current, next) => current + "\r\n" + next));
            }
            catch (Exception ex)
            {
                _logger.Error("Error on send menu", ex, nameof(SendMenu));
            }

        }

        /// <summary>
        /// Depth-first walk: the products at this level are written first, then each group recurses
        /// into its own child groups and products. Lines accumulate in the shared list.
        /// </summary>
        private void Sync(IReadOnlyList<IProductGroup> productGroups, IReadOnlyList<IProduct> products, IProductGroup parent_group, string textQualifier, string columnDelimiter, ref List<string> lines)
        {
            foreach (var product in products)
            {
                // The first id from Helper.GetIds is the SKU column, and First throws when a
                // product has none. Semicolons in description and category become spaces whatever
                // delimiter is configured, while line breaks are handled by QualifyCsvValue. Price
                // is formatted with the current culture and is not qualified.
                lines.Add($"{QualifyCsvValue(Helper.GetIds(product).First().Value, textQualifier)}{columnDelimiter}" +
                    $"{QualifyCsvValue(product.Name, textQualifier)}{columnDelimiter}" +
                    $"{QualifyCsvValue(product.Description?.Replace(';', ' '), textQualifier)}{columnDelimiter}" +
                    $"{QualifyCsvValue(product.Category?.Name?.Replace(';', ' '), textQualifier)}{columnDelimiter}" +
                    $"{product.Price}");
            }
            foreach (var group in productGroups)
            {
                Sync(group.TryGetChildGroups(), group.TryGetChildProducts(), group, textQualifier, columnDelimiter, ref lines);
            }
        }

        /// <summary>
        /// Fixed semicolon layout with no qualifiers, where only CR and LF are replaced by spaces.
        /// </summary>
        private void Sync(IReadOnlyList<IProductGroup> productGroups, IReadOnlyList<IProduct> products, IProductGroup parent_group, ref List<string> lines)
        {
            foreach (var product in products) 
            {
                lines.Add(string.Format("{0};{1};{2};{3};{4}", Helper.GetIds(product).First().Value, product.Name.Replace('\n', ' ').Replace('\r', ' '),  product.Description.Replace('\n', ' ').Replace('\r', ' '),
                    product.Category?.Name.Replace('\n', ' ').Replace('\r', ' '), product.Price));
            }

            foreach(var group in productGroups)
            {
                Sync(group.TryGetChildGroups(), group.TryGetChildProducts(), group, ref lines);
            }
        }

        /// <summary>
        /// Turns a value into one CSV field. Null, or text that is only whitespace once line breaks
        /// are replaced, gives an empty field without qualifiers. CRLF is replaced before lone CR
        /// or LF, so "a\r\nb" with qualifier '"' becomes "a b" wrapped in double quotes, with a
        /// single space.
        /// </summary>
        internal static string QualifyCsvValue(string text, string qualifier)
        {
            if (text == null)
            {
                return string.Empty;
            }
            text = text
                .Replace("\r\n", " ")
                .Replace("\n", " ")
                .Replace("\r", " ")
                .Replace("\u2028", " ")
                .Replace("\u2029", " ")
                .Replace("\u0085", " ");
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            return qualifier + text + qualifier;
        }

        /// <summary>
        /// Adds loyalty lines to the bill (precheque) receipt. It returns null when the order has
        /// no stored data or anything throws, and then the bill prints unchanged.
        /// </summary>
        private ChequeExtensions BillChequePrinting(Guid orderId)
        {
            try
            {
                var data = Storage.GetData(orderId);
                if (data == null)
                {
                    return null;
                }
                var order = PluginContext.Operations.GetOrderById(orderId);
                _logger.InfoOrder($"BillChequePrinting", order);
                // The return value is not kept; the lines below read data.response.
                Helper.UpdatePrecheque(data, order, false);
                // The elements left, np, line and pair are receipt markup for the host; each pair
                // prints a left label and a right value.
                var after = new XElement("left");
                after.Add(new XElement("np"));

                after.Add(new XElement("line", "-"));
                after.Add(new XElement("np"));
                if (data.customer != null)
                {
                    // The card number line appears only when the first discount card has a
                    // non-empty number.
                    if (!string.IsNullOrEmpty(data.customer.discountCards?.FirstOrDefault()?.ids.number))
                    {
                        after.Add(new XElement("pair",
                            new XAttribute("left", "Номер карты"),
                            new XAttribute("right", data.customer.discountCards?.FirstOrDefault()?.ids.number)));
                    }
                    // The client level line is printed whenever a customer is stored, with an
                    // empty value when there is no rank.
                    after.Add(new XElement("pair",
                        new XAttribute("left", "Уровень клиента"),
                        new XAttribute("right", data.customer?.customFields?.rank ?? "")));
                }
                if (data.response != null)
                {
                    // Both amounts come from the entry whose balance type systemName equals
                    // balance_name and default to 0 when it is missing.
                    var canBeWithdraw = data.response?.order?.bonusPointsInfoPerBalanceType?.FirstOrDefault(x => x.balanceType.ids.systemName == Properties.Settings.Default.balance_name)?.availableAmountForCurrentOrder ?? 0;
                    var canAdd = data.response?.order?.bonusPointsChanges?.FirstOrDefault(x => x.balanceType.ids.systemName == Properties.Settings.Default.balance_name)?.earnedAmount ?? 0;

                    after.Add(new XElement("pair",
                        new XAttribute("left", "Может быть начислено"),
                        new XAttribute("right", canAdd)));

                    after.Add(new XElement("pair",
                        new XAttribute("left", "Доступно к списанию"),
                        new XAttribute("right", canBeWithdraw)));
                }

                after.Add(new XElement("line", "-"));

                _logger.InfoOrder("Printing bill cheque document: " + JsonConvert.SerializeObject(after), order);

                return new ChequeExtensions
                {
                    AfterFooter = after
                };
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder($"Error on bill cheque printing", orderId, ex);
                return null;
            }
        }

        /// <summary>
        /// Adds loyalty lines to the cash receipt after the cheque. It returns null when no data is
        /// stored or on any exception.
        /// </summary>
        private ShortenedChequeExtensions CashChequePrinting(Guid orderId)
        {
            try
            {
                var data = Storage.GetData(orderId);
                if (data == null)
                {
                    return null;
                }
                var order = PluginContext.Operations.GetOrderById(orderId);

                _logger.InfoOrder($"CashChequePrinting", order);
                _logger.InfoOrder($"Current state is {data.state}", order);
                _logger.InfoOrder("Storage data: " + JsonConvert.SerializeObject(data), order);
                var after = new XElement("left");
                after.Add(new XElement("np"));
                after.Add(new XElement("line", "-"));
                after.Add(new XElement("np"));
                if (data.customer != null)
                {
                    if (!string.IsNullOrEmpty(data.customer?.discountCards?.FirstOrDefault()?.ids.number))
                    {
                        after.Add(new XElement("pair",
                            new XAttribute("left", "Номер карты"),
                            new XAttribute("right", data.customer?.discountCards?.FirstOrDefault()?.ids.number)));
                    }

                    after.Add(new XElement("pair",
                        new XAttribute("left", "Уровень клиента"),
                        new XAttribute("right", data.customer?.customFields?.rank ?? "")));
                }
                // The bonus lines need both a stored response and a customer.
                if (data.response != null && data.customer != null)
                {
                    // Earned and spent are read from the same bonusPointsChanges entry for
                    // balance_name, and each is 0 when it is missing.
                    var earned = data.response?.order?.bonusPointsChanges?.FirstOrDefault(x => x.balanceType.ids.systemName == Properties.Settings.Default.balance_name)?.earnedAmount ?? 0;
                    var spent = data.response?.order?.bonusPointsChanges?.FirstOrDefault(x => x.balanceType.ids.systemName == Properties.Settings.Default.balance_name)?.spentAmount ?? 0;

                    after.Add(new XElement("pair",
                        new XAttribute("left", "Начислено"),
                        new XAttribute("right", earned)));

                    after.Add(new XElement("pair",
                        new XAttribute("left", "Списано"),
                        new XAttribute("right", spent)));

                    // Fallback order: the response balance named balance_name, then the response's
                    // first balance, then the stored balance named balance_name, then the stored
                    // first balance.
                    var balance = data.response?.balances?.FirstOrDefault(x => x.systemName == Properties.Settings.Default.balance_name) ??
                        data.response?.balances?.FirstOrDefault() ??
                        data.balances?.FirstOrDefault(x => x.systemName == Properties.Settings.Default.balance_name) ??
                        data.balances?.FirstOrDefault();
                    if (balance != null)
                    {
                        // The final balance is available plus earned minus spent; for example 500
                        // + 30 − 100 prints 430.
                        after.Add(new XElement("pair",
                            new XAttribute("left", "Итоговый баланс"),
                            new XAttribute("right", balance.available + earned - spent)));
                    }
                }
                after.Add(new XElement("line", "-"));

                _logger.InfoOrder("Printing cash cheque document: " + JsonConvert.SerializeObject(after), order);
                return new ShortenedChequeExtensions
                {
                    AfterCheque = after
                };
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder($"Error on cash cheque printing", orderId, ex);
                return null;
            }

        }

        /// <summary>
        /// Asks for a promo code and validates it through a fresh precheque. An empty or cancelled
        /// input does nothing.
        /// </summary>
        private void PromocodeClick((IOrder order, IOperationService os, IViewManager vm) ctx)
        {
            var input = ctx.Item3.ShowKeyboard("Введите промокод", "", true, int.MaxValue, false, false, null, null);
            if (!string.IsNullOrEmpty(input))
            {
                var data = Storage.GetData(ctx.Item1.Id);
                // Creates a stored entry carrying only the promo code when the order has none,
                // then re-reads it so that data refers to the stored object.
                if (data == null)
                {
                    Storage.AddData(new StorageData()
                    {
                        orderId = ctx.Item1.Id,
                        promocode = input
                    }, true);
                    data = Storage.GetData(ctx.Item1.Id);
                }
                else
                {
                    data.promocode = input;
                }
                var precheque = Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(ctx.Item1.Id), false);
                _logger.InfoOrder($"Coupon status: {precheque?.order.couponsInfo?.FirstOrDefault()?.coupon?.status}", ctx.Item1);

                // Only the status "CanBeUsed" is accepted. Any other value, including null when
                // there is no precheque or coupon, shows the error text from Helper.GetError and
                // clears the promo code.
                if (precheque?.order.couponsInfo?.FirstOrDefault()?.coupon?.status != "CanBeUsed")
                {
                    ctx.Item3.ShowErrorPopup(Helper.GetError(precheque?.order.couponsInfo?.FirstOrDefault()?.coupon?.status));
                    data.promocode = null;
                }
                else
                {
                    PluginContext.Operations.AddNotificationMessage("Промокод успешно применен", "MINDBOX");
                    // On success the validated precheque becomes the stored response.
                    data.response = precheque;
                }
                // The entry is saved in both branches.
                Storage.Save(ctx.Item1.Id);
            }
        }

        /// <summary>
        /// Card swipe handler: the Track2 value is tried first as a card number and then as a phone
        /// number. It returns true as soon as one lookup finds a client, and false on failure or on
        /// any exception.
        /// </summary>
        private bool OrderEditCardSlided((CardInputDialogResult, IOrder, IOperationService, IViewManager) ctx)
        {
            try
            {
                _logger.InfoOrder($"OrderEditCardSlided: {ctx.Item1.Track2}", ctx.Item2);
                // Dialogs are shown only when no CPQR payment type exists; otherwise the lookups
                // run with a null view manager.
                bool shouldShowWindow = CPQRPaymentType == null;
                var viewManager = shouldShowWindow ? ctx.Item4 : null;
                _logger.InfoOrder($"OrderEditCardSlided: {ctx.Item1.Track2}. Windows will be {(shouldShowWindow ? "shown" : "not shown")}", ctx.Item2);
                bool found = Helper.FindClient(ctx.Item2.Id, viewManager, ctx.Item3, true, ctx.Item1.Track2, null);
                if (found)
                {
                    return found;
                }
                return Helper.FindClient(ctx.Item2.Id, viewManager, ctx.Item3, true, null, ctx.Item1.Track2);
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on handle OrderEditCardSlided", ctx.Item2, ex);
                return false;
            }
        }

        /// <summary>
        /// Finds the customer if the order has none stored, shows the member info, and sets loyalty
        /// payment types unless the order is already at the bill stage.
        /// </summary>
        private void MindBoxClick((IOrder order, IOperationService os, IViewManager vm) ctx)
        {
            _logger.InfoOrder($"MindBoxClick", ctx.order);

            var data = Storage.GetData(ctx.order.Id);
            _logger.InfoOrder("Storage data: " + JsonConvert.SerializeObject(data ?? new object()), ctx.order);
            // A lookup runs when there is no entry or no customer ids. Delivery orders pass their
            // phone, and other orders pass null.
            if (data == null || data?.customer?.ids == null)
            {
                Helper.FindClient(ctx.order.Id, ctx.vm, ctx.os, false, null, (ctx.order as IDeliveryOrder)?.Phone);

                data = Storage.GetData(ctx.order.Id);
                // Stops only when the lookup left no entry at all; an entry without a customer
                // still goes on to ShowMemberInfo.
                if (data == null)
                {
                    return;
                }
            }

            Helper.ShowMemberInfo(ctx.order.Id, ctx.vm, ctx.os);
            // In Bill status the discount cannot be changed, so a warning is shown instead of
            // setting payment types.
            if (ctx.order.Status == OrderStatus.Bill)
            {
                _logger.InfoOrder($"Skip set discount, order status {ctx.order.Status}", ctx.order);

                ctx.os.AddWarningMessage(
                    $"Заказ #{ctx.order.Number}. Невозможно добавить скидку Mindbox. Отмените пречек",
                    "MindboxPlugin");
                return;
            }

            Helper.SetPaymentTypes(ctx.os, ctx.order.Id, ctx.vm);
        }

        /// <summary>
        /// Before the payment screen opens, the order is re-read by id. Delivery orders with an
        /// OriginName are skipped entirely, other delivery orders go through Helper.HandleDelivery,
        /// and every order that is not skipped gets its payment types set.
        /// </summary>
        private void NavigatingOnPaymentScreen((IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext) ctx)
        {
            _logger.InfoOrder($"NavigatingOnPaymentScreen", ctx.order);
            var currentOrder = ctx.os.GetOrderById(ctx.order.Id);
            if (currentOrder is IDeliveryOrder order)
            {
                if (order.OriginName != null)
                {
                    _logger.InfoOrder($"Origin name is not null", currentOrder);
                    return;
                }
                Helper.HandleDelivery(currentOrder, ctx.os, ctx.vm);
            }

            Helper.SetPaymentTypes(ctx.os, currentOrder.Id, ctx.vm);
        }

        /// <summary>
        /// Handles the plugin's HTTP endpoint. Only orders/{orderId}/{action} is handled, where
        /// action is checkin, loyalty or paymentLimits. Other methods and paths answer 204, and any
        /// exception answers 500 with its message.
        /// </summary>
        private void Server_ProcessRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            try
            {
                _logger.Info($"Request: {request.HttpMethod} {request.RawUrl}", nameof(Server_ProcessRequest));
                if ((request.HttpMethod == "POST" || request.HttpMethod == "GET" || request.HttpMethod == "DELETE"))
                {
                    using (var sr = new StreamReader(request.InputStream))
                    {
                        // RawUrl includes any query string, so "/orders/<id>/loyalty?x=1" yields
                        // the action "loyalty?x=1" and falls to the unknown-command answer.
                        var path = request.RawUrl.Trim('/');
                        var req = sr.ReadToEnd();
                        _logger.Info($"Path: {path}", nameof(Server_ProcessRequest));
                        _logger.Info($"Request body: {req}", nameof(Server_ProcessRequest));
                        if (path.StartsWith("orders"))
                        {
                            // Splitting "orders/<id>/checkin" gives three segments; any other
                            // count answers 400.
                            var segments = path.Split('/');
                            if (segments.Length != 3)
                            {
                                SendAnswer(response, 400, new
                                {
                                    error = "Неизвестная команда"
                                });
                                return;
                            }
                            var orderId = segments[1];
                            var action = segments[2];

                            // An id that is not a GUID only changes the log line here; the later
                            // Guid.Parse throws and the outer catch answers 500.
                            if (Guid.TryParse(orderId, out var order))
                            {
                                _logger.InfoOrder("Action: " + action, order);
                            }
                            else
                            {
                                _logger.Info("Action: " + action + ". Unknown order id: " + orderId, nameof(Server_ProcessRequest));
                            }

                            switch (action)
                            {
                                case "checkin":
                                    if (request.HttpMethod == "POST")
                                    {
                                        // POST checkin: the body's Value has leading '+' signs
                                        // trimmed and is then treated as a phone number if
                                        // PhoneValidator accepts it, otherwise as a card number.
                                        var checkinRequest = JsonConvert.DeserializeObject<CheckinRequest>(req);
                                        var value = checkinRequest.Value?.TrimStart('+');

                                        CustomerResponse customer = null;
                                        string error = null;
                                        if (PhoneValidator.IsPhoneNumber(value))
                                        {
                                            customer = MindBox.CheckCustomer(PhoneValidator.FormatPhoneNumber(value), out error);
                                        }
                                        else
                                        {
                                            customer = MindBox.CheckCustomerCard(value, out error);
                                        }

                                        // A transport or service error answers 500, and a customer
                                        // that is not found answers 200 with a message for the
                                        // waiter.
                                        if (!string.IsNullOrEmpty(error))
                                        {
                                            SendAnswer(response, 500, new
                                            {
                                                error
                                            });
                                            return;
                                        }
                                        if (customer.status != "Success" || customer.customer?.processingStatus == "NotFound")
                                        {
                                            SendAnswer(response, 200, new
                                            {
                                                WaiterMessage = "Гость не найден"
                                            });
                                            return;
                                        }
                                        // The customer and balances are stored for the order, and
                                        // the precheque is refreshed and saved before payment
                                        // types are set; the answer is 204 with no body.
                                        Helper.AddOrReplaceStorageData(customer.customer, customer.balances, Guid.Parse(orderId), true, PluginContext.Operations);
                                        var data = Storage.GetData(Guid.Parse(orderId));
                                        data.response = Helper.UpdatePrecheque(data, PluginContext.Operations.GetOrderById(Guid.Parse(orderId)), false);
                                        Storage.Save(Guid.Parse(orderId));
                                        Helper.SetPaymentTypes(PluginContext.Operations, Guid.Parse(orderId));
                                        SendAnswer(response, 204, null);
                                        return;
                                    }
                                    else
                                    {
                                        // A GET or DELETE checkin detaches the customer: it
                                        // removes the stored entry, clears the discount, sets the
                                        // bonus payment amounts to zero and removes the order
                                        // client. The entry is read before removal because its
                                        // client id is needed, so without a stored entry the outer
                                        // catch answers 500.
                                        var data = Storage.GetData(Guid.Parse(orderId));
                                        Storage.RemoveData(Guid.Parse(orderId), true);

                                        Helper.ClearDiscount(PluginContext.Operations, PluginContext.Operations.GetOrderById(Guid.Parse(orderId)));

                                        Helper.SetType(BonusType, Guid.Parse(orderId), 0, 0, 0, PluginContext.Operations);

                                        PluginContext.Operations.RemoveOrderClient(PluginContext.Operations.GetOrderById(Guid.Parse(orderId)), PluginContext.Operations.GetClientById(data.client), CredentialsHelper.GetCredentials());
                                        SendAnswer(response, 204, null);
                                        return;
                                    }
                                case "loyalty":
                                    // loyalty: with no stored entry, the answer is 204; otherwise
                                    // the precheque is refreshed, payment types are set and the
                                    // entry is saved before the balance is reported.
                                    var loyaltyData = Storage.GetData(Guid.Parse(orderId));
                                    if (loyaltyData == null)
                                    {
                                        SendAnswer(response, 204, null);
                                        return;
                                    }
                                    loyaltyData.response = Helper.UpdatePrecheque(loyaltyData, PluginContext.Operations.GetOrderById(Guid.Parse(orderId)), false);
                                    Helper.SetPaymentTypes(PluginContext.Operations, Guid.Parse(orderId));
                                    Storage.Save(Guid.Parse(orderId));
                                    // Same fallback order as on the cash receipt: response balance
                                    // by name, response first balance, stored balance by name,
                                    // stored first balance.
                                    var balance = loyaltyData.response?.balances?.FirstOrDefault(x => x.systemName == Properties.Settings.Default.balance_name) ??
                                        loyaltyData.response?.balances?.FirstOrDefault() ??
                                        loyaltyData.balances?.FirstOrDefault(x => x.systemName == Properties.Settings.Default.balance_name) ??
                                        loyaltyData.balances?.FirstOrDefault();
                                    // With no balance the wallet list is empty; otherwise it holds
                                    // a single wallet with the available amount.
                                    if (balance == null)
                                    {
                                        _logger.InfoOrder("Balance not found: " + Properties.Settings.Default.balance_name, Guid.Parse(orderId));
                                        SendAnswer(response, 200, new
                                        {
                                            ProductSKUs = new string[0],
                                            UserWallets = new List<object>()
                                        });
                                    }
                                    else
                                    {
                                        SendAnswer(response, 200, new
                                        {
                                            ProductSKUs = new string[0],
                                            UserWallets = new List<object>()
                                            {
                                                new
                                                {
                                                    // A new random id is generated on every call, so it
                                                    // does not identify the wallet across requests.
                                                    Id = Guid.NewGuid(),
                                                    Name = "Бонусы",
                                                    Balance = balance.available
                                                }
                                            }
                                        });
                                    }

                                    return;
                                case "paymentLimits":
                                    // paymentLimits reads the stored response without refreshing
                                    // it; BonusSum is null when the balance type for balance_name
                                    // is absent.
                                    var limitsData = Storage.GetData(Guid.Parse(orderId));
                                    if (limitsData == null)
                                    {
                                        SendAnswer(response, 204, null);
                                        return;
                                    }
                                    SendAnswer(response, 200, new
                                    {
                                        BonusSum = limitsData.response?.order?.bonusPointsInfoPerBalanceType?.FirstOrDefault(x => x.balanceType?.ids.systemName == Properties.Settings.Default.balance_name)?.availableAmountForCurrentOrder
                                    });
                                    return;
                                default:
                                    SendAnswer(response, 400, new
                                    {
                                        error = "Неизвестная команда"
                                    });
                                    return;
                            }
                        }
                        // Handled methods on paths that do not start with "orders" end here with
                        // 204.
                        SendAnswer(response, 204, null);
                    }
                }
                else
                {
                    SendAnswer(response, 204, null);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on process HTTP request", ex);
                SendAnswer(response, 500, new
                {
                    error = ex.Message
                });
            }
        }

        /// <summary>
        /// Sets the status, writes the object as a single JSON line in UTF-8 when it is not null,
        /// and closes the output stream to finish the response. Failures are only logged.
        /// </summary>
        private void SendAnswer(HttpListenerResponse response, int code, object resp)
        {
            try
            {
                _logger.Info("HTTP CODE: " + code + ", BODY: " + (resp == null ? "null" : JsonConvert.SerializeObject(resp)), nameof(SendAnswer));
                response.StatusCode = code;
                // The Content-Type header is added only when there is a body; a 204 answer passes
                // null and sends headers only.
                if (resp != null)
                {
                    response.Headers.Add("Content-Type", "application/json");
                    using (var sw = new StreamWriter(response.OutputStream, Encoding.UTF8))
                    {
                        sw.WriteLine(JsonConvert.SerializeObject(resp));
                    }
                }
                response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on send answer", ex, nameof(SendAnswer));
            }

        }

        /// <summary>
        /// Offline retry pass, run by the one-minute timer. Orders in OfflineConfirm get a status
        /// change sent, and orders in OfllineCheque are replayed through Helper.Offline. Success
        /// moves an order to Confirmed; on error it keeps its state and is retried on the next
        /// tick.
        /// </summary>
        public void Callback(object state)
        {
            try
            {
                var toConfirm = Storage.GetData(State.OfflineConfirm);
                foreach (var data in toConfirm)
                {
                    try
                    {
                        // The order is identified to the service by its id string as externalId;
                        // the status value is passed as written.
                        MindBox.ChangeState(new ChangeStatusRequest
                        {
                            order = new Order()
                            {
                                ids = new Ids
                                {
                                    externalId = data.orderId.ToString()
                                }
                            },
                            orderLinesStatus = "braratroPaid"
                        }, out var error);
                        // Only an empty error counts as success; each order is saved after every
                        // attempt whatever the outcome.
                        if (string.IsNullOrEmpty(error))
                        {
                            data.state = State.Confirmed;
                        }
                        else
                        {
                            data.state = State.OfflineConfirm;
                        }
                        Storage.Save(data.orderId);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder("Error on confirm offline state", data.orderId, ex);
                    }
                }
                var offlineCheques = Storage.GetData(State.OfllineCheque);
                foreach (var data in offlineCheques)
                {
                    try
                    {
                        Helper.Offline(data, out var error);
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
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder("Error on offline cheque", data.orderId, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on offline callback", ex);
            }
        }

        /// <summary>
        /// Finishes loyalty processing for a closed order on the main terminal only. Helper.Payment
        /// runs synchronously; the stored state is then advanced on a background task. Every path
        /// returns null.
        /// </summary>
        public ShortenedChequeExtensions CloseMindboxOrder(IOrder order)
        {
            StorageData data;
            try
            {
                if (!PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                {
                    return null;
                }
                _logger.InfoOrder($"CloseMindboxOrder, state: {order.Status}", order);

                // Any status other than Closed returns without touching Storage.
                if (order.Status != OrderStatus.Closed)
                {
                    return null;
                }

                data = Storage.GetData(order.Id);
                _logger.InfoOrder("Storage data: " + JsonConvert.SerializeObject(data), order);

                if (data == null || data.customer == null)
                {
                    if (!PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                    {
                        return null;
                    }
                }

                // Called even when no entry or customer is stored; the background step below then
                // returns early for a null entry.
                Helper.Payment(order);

                Task.Run(() =>
                {
                    try
                    {
                        if (data == null)
                        {
                            return;
                        }

                        // Already Confirmed or Cancelled entries are left as they are, which makes
                        // a repeated Closed notification harmless here.
                        if (data.state == State.Confirmed || data.state == State.Cancelled)
                        {
                            return;
                        }

                        // The state checked is whatever the stored object holds after
                        // Helper.Payment has run. Payment becomes Confirmed; any other state
                        // becomes OfllineCheque, which Callback replays.
                        if (data.state == State.Payment)
                        {
                            _logger.InfoOrder("Commit transaction", order);
                            data.state = State.Confirmed;
                        }
                        else
                        {
                            data.state = State.OfllineCheque;
                        }
                        Storage.Save(data.orderId);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorOrder("Error on close Mindbox order", order, ex);
                    }
                    finally
                    {
                        // A full save runs in every case, after the save for this one order.
                        Storage.Save();
                    }
                });
                return null;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on close Mindbox order (before task started)", order, ex);
                return null;
            }
        }

        /// <summary>
        /// The most recent screen reported by the host, shared statically and set by
        /// OnNext(IScreen).
        /// </summary>
        public static IScreen CurrentScreen
        {
            get; set;
        } = null;
        public void OnNext(IScreen screen)
        {
            CurrentScreen = screen;
        }

        /// <summary>
        /// Menu action: asks for a phone number, looks the customer up, and stops if either the
        /// error text or the response fails Helper.CheckError. It then runs the SMS check and shows
        /// the member info. A cancelled dialog (null) does nothing.
        /// </summary>
        public void FindClient((IViewManager, IReceiptPrinter) ctx)
        {
            var phone = Dialog.ShowPhoneDialog(ctx.Item1, "Регистрация", "Введите номер телефона");
            if (phone == null)
            {
                return;
            }
            var customer = MindBox.CheckCustomer(PhoneValidator.FormatPhoneNumber(phone), out var error);
            if (!Helper.CheckError(ctx.Item1, error))
            {
                return;
            }
            if (!Helper.CheckError(ctx.Item1, customer))
            {
                return;
            }
            Helper.CheckSms(customer, ctx.Item1);
            Helper.ShowMemberInfo(customer, ctx.Item1);
        }
        /// <summary>
        /// Menu action: a NotFound customer is registered and a success notice is added; an
        /// existing customer goes through the SMS check and then ExistCustomer.
        /// </summary>
        public void RegisterAction((IViewManager, IReceiptPrinter) ctx)
        {
            var phone = Dialog.ShowPhoneDialog(ctx.Item1, "Регистрация", "Введите номер телефона");
            if (phone == null)
            {
                return;
            }
            var customer = MindBox.CheckCustomer(PhoneValidator.FormatPhoneNumber(phone), out var error);
            if (!Helper.CheckError(ctx.Item1, error))
            {
                return;
            }
            // NotFound is checked before CheckError on the response, so an unknown phone number
            // leads to registration instead of an error.
            if (customer.customer?.processingStatus == "NotFound")
            {
                if (RegisterCustomer(phone, ctx.Item1))
                {
                    PluginContext.Operations.AddNotificationMessage("Пользователь успешно зарегистрирован", "Mindbox");
                }
            }
            else
            {
                if (!Helper.CheckError(ctx.Item1, customer))
                {
                    return;
                }
                Helper.CheckSms(customer, ctx.Item1);
                ExistCustomer(ctx.Item1, customer, phone);
            }
        }


        /// <summary>
        /// Shows member info when the phone is confirmed; any value other than true starts phone
        /// confirmation with true as the third argument.
        /// </summary>
        public static void ExistCustomer(IViewManager vm, CustomerResponse customer_result, string phone)
        {
            if (customer_result.customer.isMobilePhoneConfirmed == true)
            {
                Helper.ShowMemberInfo(customer_result, vm);
            }
            else
            {
                Helper.ConfirmPhone(vm, phone, true);
            }
        }
        /// <summary>
        /// Registers the phone number and returns the result of the phone confirmation only when
        /// processingStatus is "Created". Errors, or any other status, show an error through
        /// Helper.CheckError and return false.
        /// </summary>
        public static bool RegisterCustomer(string phone, IViewManager vm)
        {
            var result = MindBox.RegisterCustomer(phone, out var error);
            if (!Helper.CheckError(vm, error))
            {
                return false;
            }
            if (!Helper.CheckError(vm, result))
            {
                return false;
            }
            if (result.customer.processingStatus == "Created")
            {
                return Helper.ConfirmPhone(vm, phone, false);
            }
            Helper.CheckError(vm, "Ошибка при регистрации");
            return false;
        }

        /// <summary>
        /// Disposes every pushed handle, including subscriptions renewed by the OnError handlers,
        /// in the reverse order of registration. It then shuts down the UI dispatcher and only logs
        /// a failure there.
        /// </summary>
        public void Dispose()
        {
            while(subscriptions.Count>0)
                subscriptions.Pop().Dispose();
            try
            {
                ShutdownUiDispatcher();
            }
            catch (Exception ex)
            {
                _logger.Error("Error on UI dispatcher shutdown", ex);
            }
        }

        /// <summary>
        /// <see cref="Application.Current"/> is null in threads without a WPF application.
        /// If it is not set yet, a separate STA thread is started that runs
        /// an application, so that <see cref="Application.Current"/> becomes available.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            // An existing application, such as one run by the host, is reused as it is.
            if (Application.Current != null)
            {
                return;
            }

            // The signal is disposed only after WaitOne returns; the UI thread touches it only
            // inside Startup, before it is set.
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiDispatcherThread = new Thread(() =>
                {
                    // Explicit shutdown mode keeps the application running with no windows open,
                    // until ShutdownUiDispatcher asks it to stop.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    // The handler removes itself after signalling, so the signal is set only once.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    // Run blocks this thread and pumps its dispatcher until shutdown.
                    app.Run();
                });
                // WPF requires a single-threaded apartment for its UI thread.
                uiDispatcherThread.SetApartmentState(ApartmentState.STA);
                uiDispatcherThread.Start();
                // The constructor waits here until Startup has fired, so Application.Current is
                // usable afterwards.
                uiThreadStartedSignal.WaitOne();
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // BeginInvokeShutdown queues the shutdown on the dispatcher and returns without
            // waiting for it to finish.
            Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }

        /// <summary>
        /// Owns every disposable registration; it is filled by the constructor and by the
        /// resubscribing OnError handlers, and emptied by Dispose.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        /// <summary>
        /// A stream error ends that subscription, so a new one is made and its handle pushed, which
        /// lets Dispose release it as well.
        /// </summary>
        void IObserver<EntityChangedEventArgs<IOrder>>.OnError(Exception error)
        {
            _logger.Warn($"Order changed subscription error: {error}. Resubscribe");
            subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
        }

        void IObserver<IScreen>.OnError(Exception error)
        {
            _logger.Warn($"Screen changed subscription error: {error}. Resubscribe");
            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
        }

        void IObserver<EntityChangedEventArgs<IOrder>>.OnCompleted()
        {
            _logger.Info("Order changed subscription completed", nameof(IObserver<EntityChangedEventArgs<IOrder>>.OnCompleted));
        }

        void IObserver<IScreen>.OnCompleted()
        {
            _logger.Info("Screen changed subscription completed", nameof(IObserver<IScreen>.OnCompleted));
        }


        /// <summary>
        /// These public members implement OnError and OnCompleted for the delivery-order observer,
        /// because the order and screen observers have explicit implementations above.
        /// </summary>
        public void OnError(Exception error) { } 
        public void OnCompleted() { }

        /// <summary>
        /// Delivery-order change events are ignored here; closed delivery orders are handled
        /// through the order stream below, which checks for IDeliveryOrder.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IDeliveryOrder> value)
        {
        }

        /// <summary>
        /// Starts closing only for orders in Closed status. Delivery orders qualify only when they
        /// have no OriginName and an empty ExternalNumber, and all other orders always qualify.
        /// Serialization ignores reference loops so that logging the entity does not throw.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> ctx)
        {
            try
            {
                if (ctx.Entity?.Status == OrderStatus.Closed)
                {
                    if (ctx.Entity is IDeliveryOrder order)
                    {
                        if (ctx.Entity.OriginName == null && string.IsNullOrEmpty(order.ExternalNumber))
                        {
                            _logger.InfoOrder($"We have delivery order to close: {JsonConvert.SerializeObject(ctx.Entity, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", ctx.Entity);
                            CloseMindboxOrder(ctx.Entity);
                        }
                    }
                    else
                    {
                        _logger.InfoOrder($"We have order to close: {JsonConvert.SerializeObject(ctx.Entity, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", ctx.Entity);
                        CloseMindboxOrder(ctx.Entity);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on handling order changed event", ctx.Entity, ex);
            }
        }
    }
}
