// Stand-in of the host program: its plug-in services (operations, notifications, integration, log), plain and in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    public sealed partial class StandInHost : ILog, IOperationService, INotificationService, IIntegrationService
    {
        private sealed class Button { public string Place, Caption; public Action<Order> Press; }

        /// <summary>A registered payment system of either generation.</summary>
        private sealed class PaymentSystem
        {
            public IPaymentProcessor P;
            public IExternalPaymentProcessor E;
            public string Key => P?.PaymentSystemKey ?? E.PaymentSystemKey;
            public void CollectData(Guid orderId, Guid typeId, IUser u, IReceiptPrinter r, IViewManager v, IPaymentDataContext c)
            { if (P != null) P.CollectData(orderId, typeId, u, r, v, c); else E.CollectData(orderId, typeId, u, r, v, c); }
            public void OnPaymentAdded(IOrder o, IPaymentItem i, IUser u, IOperationService s, IReceiptPrinter r, IViewManager v, IPaymentDataContext c)
            { if (P != null) P.OnPaymentAdded(o, i, u, s, r, v, c); else E.OnPaymentAdded(o, i, u, s, r, v, c); }
            public void OnPaymentDeleting(IOrder o, IPaymentItem i, IUser u, IOperationService s, IReceiptPrinter r, IViewManager v, IPaymentDataContext c)
            { P?.OnPaymentDeleting(o, i, u, s, r, v, c); }
            public void Pay(decimal sum, IOrder o, IPaymentItem i, Guid t, IPointOfSale pos, IUser u, IOperationService s, IReceiptPrinter r, IViewManager v, IPaymentDataContext c)
            { if (P != null) P.Pay(sum, o, i, t, pos, u, s, r, v, c); else E.Pay(sum, o, i.Type.Id, t, pos, u, s, r, v, c); }
            public void ReturnPayment(decimal sum, Guid? orderId, Guid typeId, Guid t, IPointOfSale pos, IUser u, IReceiptPrinter r, IViewManager v, IPaymentDataContext c)
            { if (P != null) P.ReturnPayment(sum, orderId, typeId, t, pos, u, r, v, c); else E.ReturnPayment(sum, orderId, typeId, t, pos, u, r, v, c); }
            public bool PaySilently(decimal sum, IOrder o, IPaymentItem i, Guid t, IPointOfSale pos, IUser u, IReceiptPrinter r, IPaymentDataContext c)
            { if (P == null || !P.CanPaySilently(sum, o.Id, i.Type.Id, c)) return false; P.PaySilently(sum, o, i, t, pos, u, r, c); return true; }
            public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid typeId, Guid t, IPointOfSale pos, IUser u, IReceiptPrinter r, IViewManager v, IPaymentDataContext c)
            { if (P != null) P.EmergencyCancelPayment(sum, orderId, typeId, t, pos, u, r, v, c); else E.EmergencyCancelPayment(sum, orderId, typeId, t, pos, u, r, v, c); }
        }

        private sealed class EditSession : IEditSession
        {
            public readonly List<Action> Changes = new List<Action>();
            public readonly HashSet<Order> Orders = new HashSet<Order>();
            private readonly StandInHost host;
            public EditSession(StandInHost host) { this.host = host; }
            public INewPaymentItemStub AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, string a = null, string b = null)
            {
                var item = new PaymentItem { Sum = sum, Type = (PaymentType)paymentType };
                var o = host.Find(order);
                Orders.Add(o);
                Changes.Add(() => o.PaymentList.Add(item));
                return item;
            }
            public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order)
            {
                Orders.Add(host.Find(order));
                Changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);
            }
            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order)
            {
                var o = host.Find(order);
                Orders.Add(o);
                Changes.Add(() => o.PaymentList.RemoveAll(p => p.Id == paymentItem.Id));
            }
        }

        private readonly List<Button> buttons = new List<Button>();
        private readonly List<PaymentSystem> paymentSystems = new List<PaymentSystem>();
        private readonly List<IChequeTaskProcessor> chequeProcessors = new List<IChequeTaskProcessor>();
        private readonly Dictionary<string, Func<string, Guid, string>> externalOperations = new Dictionary<string, Func<string, Guid, string>>();

        private readonly Notification<IScreen> screenChanged = new Notification<IScreen>();
        private readonly Notification<EntityChangedEventArgs<IOrder>> orderChanged = new Notification<EntityChangedEventArgs<IOrder>>();
        private readonly Notification<EntityChangedEventArgs<IDeliveryOrder>> deliveryOrderChanged = new Notification<EntityChangedEventArgs<IDeliveryOrder>>();
        private readonly Notification<EntityChangedEventArgs<IDiscountCard>> discountCardChanged = new Notification<EntityChangedEventArgs<IDiscountCard>>();
        private readonly Notification<(IReceiptPrinter printer, IViewManager viewManager)> cafeSessionClosing = new Notification<(IReceiptPrinter printer, IViewManager viewManager)>();
        private readonly Notification<(CultureInfo culture, CultureInfo uiCulture)> currentCultureChanged = new Notification<(CultureInfo culture, CultureInfo uiCulture)>();
        private readonly Notification<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> navigatingToPaymentScreen = new Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        private readonly Notification<(IOrder order, IOperationService operationService, IViewManager viewManager)> orderStorned = new Notification<(IOrder, IOperationService, IViewManager)>();
        private readonly Notification<(IOrder order, IEnumerable<Guid> newOrderIds)> orderSplittedByCashRegisters = new Notification<(IOrder, IEnumerable<Guid>)>();
        private readonly Notification<(IOrder order, IOperationService operationService, IViewManager viewManager)> serviceChequePrinted = new Notification<(IOrder, IOperationService, IViewManager)>();
        private readonly Notification<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> beforeOrderBill = new Notification<(IOrder, IUser, IOperationService, IViewManager)>();
        private readonly Handlers<Guid, ShortenedChequeExtensions> cashChequePrinting = new Handlers<Guid, ShortenedChequeExtensions>();
        private readonly Handlers<Guid, ChequeExtensions> billChequePrinting = new Handlers<Guid, ChequeExtensions>();
        private readonly Handlers<(CardInputDialogResult result, IOrder order, IOperationService operationService, IViewManager viewManager), bool> orderEditCardSlided = new Handlers<(CardInputDialogResult, IOrder, IOperationService, IViewManager), bool>();

        // ---- ILog ----
        public void Debug(object message) => Show("log debug: " + message);
        /// <summary>
        /// Every log level is only handed to Show with a text prefix, while the host writes these
        /// calls to the plug-in's log.
        /// </summary>
        public void Info(string message) => Show("log info: " + message);
        public void InfoFormat(string format, params object[] args) => Show("log info: " + (args.Length == 0 ? format : string.Format(format, args)));
        public void Warn(string message) => Show("log warn: " + message);
        public void Error(string message) => Show("log error: " + message);
        public void Error(string message, Exception exception) => Show("log error: " + message + " " + exception);

        // ---- INotificationService ----
        public Notification<IScreen> ScreenChanged => screenChanged;
        public Notification<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public Notification<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => deliveryOrderChanged;
        public Notification<EntityChangedEventArgs<IDiscountCard>> DiscountCardChanged => discountCardChanged;
        public Notification<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing => cafeSessionClosing;
        public Notification<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged => currentCultureChanged;
        public Notification<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => navigatingToPaymentScreen;
        public Notification<(IOrder order, IOperationService operationService, IViewManager viewManager)> OrderStorned => orderStorned;
        public Notification<(IOrder order, IEnumerable<Guid> newOrderIds)> OrderSplittedByCashRegisters => orderSplittedByCashRegisters;
        public Notification<(IOrder order, IOperationService operationService, IViewManager viewManager)> ServiceChequePrinted => serviceChequePrinted;
        public Notification<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill => beforeOrderBill;
        public Handlers<Guid, ShortenedChequeExtensions> CashChequePrinting => cashChequePrinting;
        public Handlers<Guid, ChequeExtensions> BillChequePrinting => billChequePrinting;
        public Handlers<(CardInputDialogResult result, IOrder order, IOperationService operationService, IViewManager viewManager), bool> OrderEditCardSlided => orderEditCardSlided;

        public IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler) => cashChequePrinting.Subscribe(handler);
        public IDisposable SubscribeOnNavigatingToPaymentScreen(Action<IOrder, IPointOfSale, IOperationService, IViewManager> handler)
            => navigatingToPaymentScreen.Subscribe(x => handler(x.order, x.pointOfSale, x.operationService, x.viewManager));

        private static IDisposable Register<T>(List<T> list, T item)
        {
            list.Add(item);
            return new Disposer(() => list.Remove(item));
        }

        // ---- IIntegrationService ----
        public string GetDataStorageDirectoryPath() => dataStorageDirectory;
        public IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter> callback)
            => Register(buttons, new Button { Place = "plugins", Caption = caption, Press = o => callback(View, Printer) });

        // ---- IOperationService: buttons and registrations ----
        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
            => Register(buttons, new Button { Place = "plugins", Caption = caption, Press = o => callback((View, Printer)) });

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback, string iconGeometry = null)
            => Register(buttons, new Button { Place = "order", Caption = caption, Press = o => callback((o, this, View)) });

        /// <summary>
        /// isEnabled and iconGeometry are not kept on the button in this stub, so the button can
        /// always be pressed and has no icon; the host shows the button as disabled when isEnabled
        /// is false and draws the given geometry as its icon.
        /// </summary>
        public (Guid buttonId, IDisposable subscription) AddButtonToDeliveryOrderEditScreen(string caption, bool isChecked, bool isEnabled, Action<(IDeliveryOrder order, IOperationService operationService, IViewManager viewManager, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state)> callback, string iconGeometry = null)
        {
            var id = Guid.NewGuid();
            return (id, Register(buttons, new Button { Place = "delivery", Caption = caption, Press = o => callback(((DeliveryOrder)o, this, View, (id, caption, isChecked, iconGeometry))) }));
        }

        public (Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder order, IOperationService operationService, IViewManager viewManager, (Guid buttonId, string caption, bool isChecked, string iconGeometry) state)> callback, string iconGeometry = null)
        {
            var id = Guid.NewGuid();
            return (id, Register(buttons, new Button { Place = "payment", Caption = caption, Press = o => callback((o, this, View, (id, caption, isChecked, iconGeometry))) }));
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor) => Register(paymentSystems, new PaymentSystem { P = processor });
        /// <summary>
        /// This stub ignores canProcessPaymentReturnWithoutOrder; the host uses it to decide
        /// whether this processor may handle a return that has no order.
        /// </summary>
        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor processor, bool canProcessPaymentReturnWithoutOrder) => Register(paymentSystems, new PaymentSystem { E = processor });
        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => Register(chequeProcessors, processor);

        public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<(byte[] request, string language, int apiVersion, Guid deviceId), byte[]> handler)
            => RegisterExternalOperation<byte[], byte[]>(serviceName, operationName, handler);

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest request, string language, int apiVersion, Guid deviceId), TResponse> handler)
        {
            var key = serviceName + "/" + operationName;
            externalOperations[key] = (request, deviceId) =>
            {
                object arg = typeof(TRequest) == typeof(byte[]) ? Encoding.UTF8.GetBytes(request) : (object)request;
                // Every call here gets the language "en" and API version 1, whatever the calling
                // side uses; the host passes the caller's own values.
                object answer = handler(((TRequest)arg, "en", 1, deviceId));
                return answer is byte[] bytes ? Encoding.UTF8.GetString(bytes) : answer?.ToString();
            };
            return new Disposer(() => externalOperations.Remove(key));
        }

        /// <summary>Other terminals are not simulated: a call to one is recorded and answers nothing.</summary>
        public TResponse CallExternalOperation<TRequest, TResponse>(ITerminal terminal, string serviceName, string operationName, TRequest request)
        {
            Show("external operation on " + terminal.Name + ": " + serviceName + "/" + operationName + " " + request);
            return default(TResponse);
        }

        // ---- IOperationService: messages ----
        public void AddNotificationMessage(string message, string source, TimeSpan? timeout = null) => Show("notification: " + source + ": " + message);
        public void AddWarningMessage(string message, string source, TimeSpan? timeout = null) => Show("warning: " + source + ": " + message);
        public void AddErrorMessage(string message, string source, TimeSpan? timeout = null) => Show("error: " + source + ": " + message);

        // ---- IOperationService: users ----
        public ICredentials AuthenticateByPin(string pin)
            => Users.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("Wrong PIN");
        public ICredentials GetCredentials() => Cashier;
        public ICredentials GetDefaultCredentials() => Cashier;
        public IUser GetUser(ICredentials credentials) => (Entity)credentials;
        public IReadOnlyList<IUser> GetUsers(bool includeDeleted) => Users;

        private void Check(ICredentials credentials)
        {
            if (!(credentials is Entity user) || !Users.Contains(user))
                throw new AuthenticationException("Not authenticated");
        }

        // ---- IOperationService: orders ----
        public IOrder GetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId) ?? throw new InvalidOperationException("Order not found: " + orderId);
        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);
        public IDeliveryOrder GetDeliveryOrderById(Guid orderId) => Orders.OfType<DeliveryOrder>().FirstOrDefault(o => o.Id == orderId) ?? throw new InvalidOperationException("Delivery order not found: " + orderId);
        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = true)
            => Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).ToList();

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback)
        {
            if (CurrentScreen.Order != null)
                callback((CurrentScreen.Order, this, View));
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;
        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) => PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey).ToList();
        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(IExternalPaymentProcessor processor) => GetActivePaymentTypes(processor.PaymentSystemKey);
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;

        private void Edit(IOrder order, ICredentials credentials, string what, Action<Order> change)
        {
            Check(credentials);
            var o = Find(order);
            if (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted)
                throw new InvalidOperationException("Order " + o.Number + " can't be changed");
            change(o);
            Show("order " + o.Number + ": " + what);
            Changed(o, EntityEventType.Changed);
        }

        public IPaymentItem AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            var item = new PaymentItem { Sum = sum, Type = (PaymentType)paymentType ?? throw new ArgumentNullException(nameof(paymentType)), CardNumber = (additionalData as CardPaymentItemAdditionalData)?.CardNumber };
            Edit(order, credentials, "payment " + item.Type.Name + " " + sum, o => o.PaymentList.Add(item));
            return item;
        }

        public IPaymentItem AddExternalPaymentItem(decimal sum, bool isProcessed, IPaymentItemAdditionalData additionalData, IPaymentItemAdditionalData additionalData2, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            var item = (PaymentItem)AddPaymentItem(sum, additionalData, paymentType, order, credentials);
            item.IsProcessed = isProcessed;
            return item;
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
            => Edit(order, credentials, "payment deleted " + paymentItem.Type.Name, o => o.PaymentList.RemoveAll(p => p.Id == paymentItem.Id));
        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => DeletePaymentItem(paymentItem, order, credentials);
        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
            => Edit(order, credentials, "payment " + paymentItem.Type.Name + " sum " + sum, o => o.PaymentList.First(p => p.Id == paymentItem.Id).Sum = sum);

        /// <summary>A discount of the type's percent over the whole order.</summary>
        public void AddDiscount(IDiscountType discountType, IOrder order, ICredentials credentials)
            => Edit(order, credentials, "discount " + discountType.Name, o => o.DiscountList.Add(Spread(o, (DiscountType)discountType, o.FullSum * ((DiscountType)discountType).Percent / 100)));

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials)
            => Edit(order, credentials, "discount " + discountType.Name + " " + sum, o => o.DiscountList.Add(Spread(o, (DiscountType)discountType, sum)));

        public void ChangeSelectiveDiscount(List<(Guid itemId, decimal sum)> itemsWithSum, IOrder order, IDiscountType discountType, ICredentials credentials)
            => Edit(order, credentials, "selective discount " + discountType.Name + " " + itemsWithSum.Sum(i => i.sum), o =>
            {
                o.DiscountList.RemoveAll(d => d.DiscountType.Id == discountType.Id);
                o.DiscountList.Add(new AppliedDiscount { DiscountType = (DiscountType)discountType, DiscountSum = itemsWithSum.Sum(i => i.sum), ByItem = itemsWithSum.ToDictionary(i => i.itemId, i => i.sum) });
            });

        public void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials)
            => Edit(order, credentials, "discount deleted " + discount?.DiscountType.Name, o => o.DiscountList.RemoveAll(d => d.Id == discount.Id));

        public void SetOrderHasFixedBraratroCardDiscounts(bool value, IOrder order, ICredentials credentials)
            => Edit(order, credentials, "fixed card discounts " + value, o => { });

        private static AppliedDiscount Spread(Order order, DiscountType type, decimal sum)
        {
            var lines = order.Lines.ToList();
            var full = order.FullSum;
            return new AppliedDiscount { DiscountType = type, DiscountSum = sum, ByItem = lines.ToDictionary(l => l.Id, l => full == 0 ? 0 : sum * l.Cost / full) };
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            Check(credentials);
            var edit = (EditSession)session;
            foreach (var change in edit.Changes) change();
            Show("changes submitted: " + string.Join(", ", edit.Orders.SelectMany(o => o.PaymentList).Select(p => p.Type.Name + " " + p.Sum)));
            foreach (var o in edit.Orders) Changed(o, EntityEventType.Changed);
        }

        // ---- IOperationService: clients ----
        public IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime? dateCreated, ICredentials credentials)
        {
            Check(credentials);
            var client = new Client { Id = id, Name = name, CardNumber = cardNumber };
            client.Phones.AddRange(phones?.Select(p => p.PhoneValue) ?? Enumerable.Empty<string>());
            Clients.Add(client);
            Show("client created: " + name);
            return client;
        }

        public IClient GetClientById(Guid clientId) => Clients.FirstOrDefault(c => c.Id == clientId) ?? throw new InvalidOperationException("Client not found: " + clientId);
        public IClient TryGetClientByPhone(string phone, ICredentials credentials) => Clients.FirstOrDefault(c => c.Phones.Contains(phone));

        public IReadOnlyList<IClient> SearchClients(string text, ICredentials credentials, SearchType searchType, ClientFields fields)
        {
            Check(credentials);
            bool Match(string v) => v != null && (searchType == SearchType.Equals ? v == text : searchType == SearchType.StartsWith ? v.StartsWith(text) : v.Contains(text));
            return Clients.Where(c => (fields.HasFlag(ClientFields.Name) && Match(c.Name)) || (fields.HasFlag(ClientFields.CardNumber) && Match(c.CardNumber))
                || (fields.HasFlag(ClientFields.Phone) && c.Phones.Any(Match))).ToList();
        }

        public void AddClientToOrder(IOrder order, IClient client, ICredentials credentials) => Edit(order, credentials, "client " + client.Name, o => o.Clients.Add((Client)client));
        public void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials) => Edit(order, credentials, "client removed " + client?.Name, o => o.Clients.RemoveAll(c => c.Id == client.Id));

        // ---- IOperationService: custom data ----
        public string TryGetCustomData(string key) => CustomData.TryGetValue(key, out var v) ? v : null;
        public void AddOrUpdateCustomData(string key, string value) => CustomData[key] = value;
        public bool TryRemoveCustomData(string key) => CustomData.Remove(key);
        public IReadOnlyDictionary<string, string> GetAllCustomData() => new Dictionary<string, string>(CustomData);

        // ---- IOperationService: menu and organization ----
        public HierarchicalMenu GetHierarchicalMenu() => new HierarchicalMenu { Products = Products.Where(p => p.Group == null).ToList(), ProductGroups = Groups };
        public IReadOnlyList<ISimpleModifier> GetSimpleModifiersByProduct(IProduct product) => ((Product)product).Modifiers;
        /// <summary>
        /// This stub always returns an empty list, even where a ProductGroup is set up as a
        /// modifier; the host returns the group modifiers defined for the product.
        /// </summary>
        public IReadOnlyList<IGroupModifier> GetGroupModifiersByProduct(IProduct product) => new List<IGroupModifier>();
        public IReadOnlyList<IProduct> TryGetChildProductsByProductGroup(IProductGroup productGroup) => ((ProductGroup)productGroup).Products;
        public IReadOnlyList<IMenuSection> GetIncludedInMenuSectionsByProduct(IProduct product) => new List<IMenuSection> { new Entity { Name = "Menu", TerminalsGroup = Terminal.TerminalsGroup } };
        public IRestaurant GetHostRestaurant() => Restaurant;
        public ITerminal GetHostTerminal() => Terminal;
        public ITerminal GetTerminalById(Guid terminalId) => terminalId == Terminal.Id ? Terminal : OtherTerminals.FirstOrDefault(t => t.Id == terminalId) ?? new Entity { Id = terminalId, Name = "Terminal " + terminalId };
        public IReadOnlyList<ITerminal> GetTerminals() => new[] { Terminal }.Concat(OtherTerminals).ToList();
        public ITerminalSettings GetHostTerminalSettings() => Terminal;
        public ITerminalsGroup GetHostTerminalsGroup() => Terminal.TerminalsGroup;
        public IReceiptPrinter TryGetBillPrinter() => Printer;
        public IReceiptPrinter TryGetReceiptChequePrinter() => Printer;

        public bool Print(IReceiptPrinter printer, Document document)
        {
            PrintDocument("document", document?.Markup);
            return true;
        }
    }
}
