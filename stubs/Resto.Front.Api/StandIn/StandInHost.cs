// Stand-in of the host program: the driving side through which the example and the tests play the host and the cashier.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    public sealed partial class StandInHost : IDisposable
    {
        private readonly string dataStorageDirectory;

        public StandInHost(string dataStorageDirectory)
        {
            this.dataStorageDirectory = dataStorageDirectory;
            Directory.CreateDirectory(dataStorageDirectory);
            View = new ViewManager(this);
            Users.Add(Cashier);
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        /// <summary>What the host shows and writes: log lines, messages, popups, dialogs, printed documents.</summary>
        public List<string> Output { get; } = new List<string>();
        public event Action<string> Shown;
        public IFrontPlugin Plugin { get; private set; }
        public ViewManager View { get; }

        // The host's own data, open to the driver.
        public Entity Cashier { get; } = new Entity { Name = "Cashier", Pin = "1111" };
        public List<Entity> Users { get; } = new List<Entity>();
        public Entity Restaurant { get; } = new Entity { Name = "Restaurant", CrmId = Guid.NewGuid() };
        public Entity Terminal { get; } = new Entity { Name = "Terminal", TerminalsGroup = new Entity { Name = "Terminals" } };
        /// <summary>The other terminals of the group, for plug-ins that call their external operations.</summary>
        public List<Entity> OtherTerminals { get; } = new List<Entity>();
        public Entity PointOfSale { get; } = new Entity { Name = "Point of sale" };
        public Entity Printer { get; } = new Entity { Name = "Printer" };
        public Entity CashRegister { get; } = new Entity { Name = "Cash register" };
        public List<ProductGroup> Groups { get; } = new List<ProductGroup>();
        public List<Product> Products { get; } = new List<Product>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<DiscountType> DiscountTypes { get; } = new List<DiscountType>();
        public List<Order> Orders { get; } = new List<Order>();
        public List<Client> Clients { get; } = new List<Client>();
        public Dictionary<string, string> CustomData { get; } = new Dictionary<string, string>();
        public Queue<string> Answers { get; } = new Queue<string>();
        public Screen CurrentScreen { get; private set; } = new Screen { Kind = "main" };

        /// <summary>The PIN of the host's cashier; AuthenticateByPin accepts it and refuses any other.</summary>
        public string Pin { get => Cashier.Pin; set => Cashier.Pin = value; }

        /// <summary>Constructs the plug-in class found in the assembly, as the host does.</summary>
        public IFrontPlugin Start(Assembly assembly)
        {
            var type = LoadableTypes(assembly).Single(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            Plugin = (IFrontPlugin)Activator.CreateInstance(type);
            return Plugin;
        }

        /// <summary>The assembly's top-level types but those that need WPF, which does not load here.</summary>
        public static Type[] LoadableTypes(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            return types.Where(t => t != null && !t.IsNested).ToArray();
        }

        public void Dispose()
        {
            try { Plugin?.Dispose(); }
            catch (Exception e) { Show("log error: plug-in stop failed: " + e.Message); }
            Plugin = null;
        }

        internal void Show(string line)
        {
            lock (Output)
                Output.Add(line);
            Shown?.Invoke(line);
        }

        internal string NextAnswer()
        {
            lock (Answers)
                return Answers.Count > 0 ? Answers.Dequeue() : null;
        }

        // ---- Driver: the host's data ----

        public void Answer(params string[] answers)
        {
            lock (Answers)
                foreach (var a in answers) Answers.Enqueue(a);
        }

        public Product AddProduct(string name, decimal price, string groupName = null)
        {
            var product = new Product { Name = name, Price = price, Number = (Products.Count + 1).ToString() };
            if (groupName != null)
            {
                var group = Groups.FirstOrDefault(g => g.Name == groupName);
                if (group == null) Groups.Add(group = new ProductGroup { Name = groupName, Number = (Groups.Count + 1).ToString() });
                group.Products.Add(product);
                product.Group = group;
                product.Category = group;
            }
            Products.Add(product);
            return product;
        }

        public Product AddModifier(string productName, string name, decimal price)
        {
            var modifier = new Product { Name = name, Price = price, Type = ProductType.Modifier, Number = "M" + (Products.Count + 1) };
            Products.Add(modifier);
            FindProduct(productName).Modifiers.Add(modifier);
            return modifier;
        }

        public PaymentType AddPaymentType(string name, string paymentSystemKey = null)
        {
            var type = new PaymentType { Name = name, Kind = paymentSystemKey == null ? PaymentTypeKind.Cash : PaymentTypeKind.External, PaymentSystemKey = paymentSystemKey };
            PaymentTypes.Add(type);
            return type;
        }

        public DiscountType AddDiscountType(string name, decimal percent = 0)
        {
            var type = new DiscountType { Name = name, Percent = percent };
            DiscountTypes.Add(type);
            return type;
        }

        public Client AddClient(string name, string phone = null, string cardNumber = null)
        {
            var client = new Client { Name = name, CardNumber = cardNumber };
            if (phone != null) client.Phones.Add(phone);
            Clients.Add(client);
            return client;
        }

        // ---- Driver: orders ----

        public Order CreateOrder(int table = 1, int guests = 1) => Open(new Order { OrderType = new Entity { Name = "Common" } }, table, guests);

        public DeliveryOrder CreateDeliveryOrder(string phone) =>
            (DeliveryOrder)Open(new DeliveryOrder { Phone = phone, OrderType = new Entity { Name = "Delivery" } }, null, 1);

        private Order Open(Order order, int? table, int guests)
        {
            order.Number = Orders.Count + 1;
            order.Waiter = order.Cashier = Cashier;
            if (table != null) order.TableList.Add(new Entity { Number = table.Value, RestaurantSection = new Entity { Name = "Hall" } });
            for (var i = 1; i <= guests; i++) order.GuestList.Add(new Entity { Name = "Guest " + i });
            Orders.Add(order);
            Changed(order, EntityEventType.Created);
            ChangeScreen("order", order);
            return order;
        }

        public Item AddItem(Order order, string productName, decimal amount = 1, params string[] modifiers)
        {
            var product = FindProduct(productName);
            var item = new Item { Product = product, Amount = amount, Price = product.Price };
            foreach (var m in modifiers)
            {
                var modifier = FindProduct(m);
                item.Modifiers.Add(new Item { Product = modifier, Amount = amount, Price = modifier.Price });
            }
            order.ItemList.Add(item);
            Changed(order, EntityEventType.Changed);
            return item;
        }

        public Order FindOrder(int number) => Orders.First(o => o.Number == number);

        private Product FindProduct(string name) => Products.FirstOrDefault(p => p.Name == name) ?? throw new ArgumentException("no product " + name);

        private PaymentSystem SystemOf(PaymentType type) => paymentSystems.FirstOrDefault(s => s.Key == type.PaymentSystemKey);

        private Order Find(IOrder order) => Orders.FirstOrDefault(o => o.Id == order?.Id) ?? throw new InvalidOperationException("Order not found");

        internal void Changed(Order order, EntityEventType type)
        {
            order.Recalculate();
            orderChanged.Raise(new EntityChangedEventArgs<IOrder>(order, type));
            if (order is DeliveryOrder delivery) deliveryOrderChanged.Raise(new EntityChangedEventArgs<IDeliveryOrder>(delivery, type));
        }

        // ---- Driver: screens and buttons ----

        /// <summary>Screens: "order" (order edit), "payment", "delivery", any other name is a plain screen.</summary>
        public void ChangeScreen(string kind, Order order = null)
        {
            CurrentScreen = kind == "order" ? new OrderEditScreen { Kind = kind, Order = order }
                : kind == "payment" ? new PaymentScreen { Kind = kind, Order = order }
                : new Screen { Kind = kind, Order = order };
            try { screenChanged.Raise(CurrentScreen); }
            catch (Exception e) { Error("screen changed: " + e.Message); }
        }

        public void NavigateToPayment(Order order)
        {
            navigatingToPaymentScreen.Raise((order, PointOfSale, this, View, PointOfSale));
            ChangeScreen("payment", order);
        }

        /// <summary>Presses a registered button by its caption: the plugins menu without an order, else the button of the
        /// screen the order is on (delivery, payment or order edit).</summary>
        public void PressButton(string caption, Order order = null)
        {
            order = order ?? CurrentScreen.Order as Order;
            var place = (order == null ? "plugins" : order.IsDelivery ? "delivery" : CurrentScreen.Kind == "payment" ? "payment" : "order");
            var button = buttons.FirstOrDefault(b => b.Caption == caption && b.Place == place)
                ?? buttons.FirstOrDefault(b => b.Caption == caption) ?? throw new ArgumentException("no button " + caption);
            button.Press(order);
        }

        public IEnumerable<string> ButtonCaptions => buttons.Select(b => b.Place + ": " + b.Caption);

        // ---- Driver: payments ----

        /// <summary>The cashier adds a payment of a type; a type of a registered payment system asks its processor as the host does.</summary>
        public PaymentItem AddPayment(Order order, string typeName, decimal sum)
        {
            var type = PaymentTypes.First(t => t.Name == typeName);
            var system = SystemOf(type);
            system?.CollectData(order.Id, type.Id, Cashier, Printer, View, CashRegister);
            var item = new PaymentItem { Sum = sum, Type = type };
            order.PaymentList.Add(item);
            system?.OnPaymentAdded(order, item, Cashier, this, Printer, View, CashRegister);
            Show("payment added: " + type.Name + " " + item.Sum);
            Changed(order, EntityEventType.Changed);
            return item;
        }

        public void DeletePayment(Order order, PaymentItem item)
        {
            SystemOf(item.Type)?.OnPaymentDeleting(order, item, Cashier, this, Printer, View, CashRegister);
            order.PaymentList.Remove(item);
            Show("payment deleted: " + item.Type.Name + " " + item.Sum);
            Changed(order, EntityEventType.Changed);
        }

        /// <summary>Processes the payments of registered payment systems (Pay), as the host does before closing.</summary>
        public void Pay(Order order)
        {
            foreach (var item in order.PaymentList.Where(p => !p.IsProcessed).ToList())
            {
                SystemOf(item.Type)?.Pay(item.Sum, order, item, Guid.NewGuid(), PointOfSale, Cashier, this, Printer, View, CashRegister);
                item.IsProcessed = true;
                Show("paid: " + item.Type.Name + " " + item.Sum);
            }
        }

        /// <summary>Processes the payments without dialogs where their payment system allows it (CanPaySilently); false when one does not.</summary>
        public bool PaySilently(Order order)
        {
            foreach (var item in order.PaymentList.Where(p => !p.IsProcessed).ToList())
            {
                var system = SystemOf(item.Type);
                if (system != null && !system.PaySilently(item.Sum, order, item, Guid.NewGuid(), PointOfSale, Cashier, Printer, CashRegister))
                    return false;
                item.IsProcessed = true;
                Show("paid silently: " + item.Type.Name + " " + item.Sum);
            }
            return true;
        }

        /// <summary>Cancels a processed payment through its payment system, as the host does when a payment goes wrong.</summary>
        public void CancelPayment(Order order, PaymentItem item)
        {
            SystemOf(item.Type)?.EmergencyCancelPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), PointOfSale, Cashier, Printer, View, CashRegister);
            item.IsProcessed = false;
            Show("payment cancelled: " + item.Type.Name + " " + item.Sum);
        }

        /// <summary>Returns a processed payment through its payment system.</summary>
        public void ReturnPayment(Order order, PaymentItem item)
        {
            SystemOf(item.Type)?.ReturnPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), PointOfSale, Cashier, Printer, View, CashRegister);
            Show("payment returned: " + item.Type.Name + " " + item.Sum);
        }

        // ---- Driver: cheques and order life ----

        public void PrintBill(Order order)
        {
            beforeOrderBill.Raise((order, Cashier, this, View));
            foreach (var cheque in billChequePrinting.Raise(order.Id).Where(c => c != null))
            {
                PrintDocument("bill before footer", cheque.BeforeFooter);
                PrintDocument("bill after footer", cheque.AfterFooter);
            }
            order.Status = OrderStatus.Bill;
            Show("bill printed: order " + order.Number + " sum " + order.ResultSum);
            Changed(order, EntityEventType.Changed);
        }

        public void PrintServiceCheque(Order order)
        {
            serviceChequePrinted.Raise((order, this, View));
            Show("service cheque printed: order " + order.Number);
        }

        /// <summary>The fiscal cheque: cheque task processors and the cash cheque notification add their documents.</summary>
        public void PrintCashCheque(Order order, bool refund = false)
        {
            var task = new ChequeTask { OrderId = order.Id, OrderNumber = order.Number, IsRefund = refund };
            foreach (var p in chequeProcessors.ToList())
                foreach (var doc in p.BeforeDoCheckAction(task, CashRegister, new CashRegisterChequeExtensions(), View)?.AfterCheque ?? new List<Document>())
                    PrintDocument("after cheque", doc?.Markup);
            if (!refund)
            {
                foreach (var cheque in cashChequePrinting.Raise(order.Id).Where(c => c != null))
                    PrintDocument("after cheque", cheque.AfterCheque);
            }
            order.ChequeNumbers.Add(order.ChequeNumbers.Count + 1);
            // Every processor is told the cheque went through, with an empty PostResult. Here the
            // fiscal cheque never fails, whereas the host passes on the result the cash register
            // returned.
            foreach (var p in chequeProcessors.ToList())
                p.AfterDoCheckAction(task, new PostResult(), CashRegister, View);
            Show((refund ? "refund" : "cash") + " cheque printed: order " + order.Number + " sum " + order.ResultSum);
        }

        /// <summary>Closes the order: processes the payments, prints the cash cheque, status Closed.</summary>
        public void CloseOrder(Order order)
        {
            // Nothing checks that the payments cover ResultSum. An order with no payment, or too
            // little, closes all the same, although the host does not close an order until it is
            // fully paid.
            Pay(order);
            PrintCashCheque(order);
            order.Status = OrderStatus.Closed;
            Show("order closed: " + order.Number);
            Changed(order, EntityEventType.Changed);
            ChangeScreen("main");
        }

        public void DeleteOrder(Order order)
        {
            order.Status = OrderStatus.Deleted;
            Show("order deleted: " + order.Number);
            Changed(order, EntityEventType.Changed);
        }

        public void StornOrder(Order order)
        {
            PrintCashCheque(order, true);
            orderStorned.Raise((order, this, View));
            Show("order storned: " + order.Number);
        }

        /// <summary>Splits the order by cash registers; the new orders copy its items.</summary>
        public List<Order> SplitOrder(Order order)
        {
            var created = new List<Order>();
            // This always makes exactly two new orders. Each gets every item of the original (the
            // same Item objects), and the original keeps its items too. The host instead divides
            // the items between the cash registers.
            for (var i = 0; i < 2; i++)
            {
                var part = CreateOrder(order.Tables.FirstOrDefault()?.Number ?? 0, order.Guests.Count);
                part.ItemList.AddRange(order.ItemList);
                created.Add(part);
            }
            orderSplittedByCashRegisters.Raise((order, created.Select(o => o.Id).ToList()));
            return created;
        }

        public void CloseCafeSession()
        {
            cafeSessionClosing.Raise((Printer, View));
            Show("cafe session closed");
        }

        /// <summary>A card swiped on the order edit screen; true when a plug-in handled it.</summary>
        public bool SwipeCard(Order order, string track2)
        {
            var handled = orderEditCardSlided.Raise((new CardInputDialogResult { Track2 = track2 }, order, this, View)).Any(h => h);
            Show("card swiped: " + track2 + (handled ? " (handled)" : ""));
            return handled;
        }

        /// <summary>Calls a plug-in's external operation as another terminal or a service would; the request and answer are text.</summary>
        public string CallExternalOperation(string serviceName, string operationName, string request)
        {
            if (!externalOperations.TryGetValue(serviceName + "/" + operationName, out var operation))
                throw new InvalidOperationException("External operation not found: " + serviceName + "/" + operationName);
            return operation(request, Terminal.Id);
        }

        private void PrintDocument(string where, XElement markup)
        {
            if (markup != null)
                Show("print " + where + ": " + markup.ToString(SaveOptions.DisableFormatting));
        }
    }
}
