/*
 * Connects the Front point of sale to the GazeWallet loyalty service. It registers a payment
 * processor and a discount processor with the host and subscribes to screen, order, payment-screen
 * and cheque-printing notifications. When the payment screen opens for an order that has stored
 * client data, it adds bonus and discount payment items from figures worked out by GazeWallet
 * calls. When the cash cheque prints, it reports the order total and its priced product lines to
 * the GazeWallet pay call that matches the client type. A button sends the menu tree, built
 * recursively from product groups, through GazeWallet.SendMenu. The card UI lives on a WPF
 * dispatcher, which is started on its own STA thread when the host has none and is shut down again
 * in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Assortment;
using System.Windows;
using System.Windows.Threading;

using System.Threading;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.GazeWalletPlugin.Properties;

namespace Resto.Front.Api.GazeWalletPlugin
{
    /// <summary>
    /// External payment processor for GazeWallet. Of its operations, only CollectData and
    /// ReturnPayment act, and both throw, so the cashier can neither add this type by hand nor
    /// return it. Bonus items of this type are added by PaymentScreen instead. It derives from
    /// MarshalByRefObject so the host can call it across an application-domain boundary.
    /// </summary>
    class GazeWalletPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor
    {
        /// <summary>
        /// The key and the display name hold the same constant.
        /// </summary>
        private const string paymentSystemKey = "GazeWallet";

        private const string paymentSystemName = "GazeWallet";

        /// <summary>
        /// A null lease means the remoting proxy never expires, so the host's reference to this
        /// processor stays valid for the plugin's whole lifetime.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Manual adding is refused with a message meaning this payment type cannot be added by
            // hand. Payment items of this type come only from PaymentScreen.
            throw new PaymentActionFailedException("Данный тип оплаты нельзя добавлять вручную");
        }
        /// <summary>
        /// Nothing moves here when the payment is made. The wallet is charged from
        /// CashChequePrinting when the cheque prints.
        /// </summary>
        public void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, Resto.Front.Api.UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Returns are refused with a message meaning the return cannot be carried out.
            throw new PaymentActionFailedException("Невозможно провести возврат");
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {

        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Reporting false matches the empty PaySilently and EmergencyCancelPaymentSilently
            // bodies above.
            return false;
        }

        /// <summary>
        /// Virtual so a derived processor can supply its own key; here it returns the constant
        /// unchanged.
        /// </summary>
        public virtual string PaymentSystemKey
        {
            get
            {
                return paymentSystemKey;
            }
        }

        public virtual string PaymentSystemName
        {
            get
            {
                return paymentSystemName;
            }
        }
    }

    /// <summary>
    /// The plugin entry object. It also acts as the observer for both the screen-change stream and
    /// the order-change stream, which is why it has two OnNext overloads.
    /// </summary>
    [PluginLicenseModuleId(21043718)]
    public class GazeWalletPlugin : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Every registration and subscription made in the constructor is pushed here, so Dispose
        /// can undo them in reverse order.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        private readonly GazeWalletPaymentProcessor processor;
        private readonly GazeWalletDiscountProcessor discount_processor;

        public IPaymentType PaymentType
        {
            // The first active payment type bound to the bonus processor, or null when none is
            // active. It is looked up on every read rather than cached.
            get { return PluginContext.Operations.GetActivePaymentTypes(processor).FirstOrDefault(); }
        }

        public IPaymentType DiscountPaymentType
        {
            // The same lookup as PaymentType, but for the discount processor.
            get { return PluginContext.Operations.GetActivePaymentTypes(discount_processor).FirstOrDefault(); }
        }
        
        /// <summary>
        /// Popping undoes the registrations last-first: the menu button and the notification
        /// subscriptions go before the two payment systems are unregistered. The dispatcher is
        /// stopped only after that.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
            ShutdownUiDispatcher();
        }

        /// <summary>
        /// A failure at any step is logged and swallowed. The plugin then stays loaded with only
        /// the subscriptions pushed before the failing call, and with no card if StartUi did not
        /// finish.
        /// </summary>
        public GazeWalletPlugin()
        {
            try
            {
                subscriptions = new Stack<IDisposable>();
                processor = new GazeWalletPaymentProcessor();
                discount_processor = new GazeWalletDiscountProcessor();

                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(processor, false));
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(discount_processor, false));

                subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.SubscribeOnCashChequePrinting(CashChequePrinting));
                subscriptions.Push(PluginContext.Notifications.SubscribeOnNavigatingToPaymentScreen(PaymentScreen));
                subscriptions.Push(PluginContext.Integration.AddButton("GazeWallet: Синхронизация меню", SendMenu));

                // StartUi runs last, after every subscription is in place.
                StartUi();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        private void StartUi()
        {
            // A WPF Application must exist before Application.Current can be used, so the
            // dispatcher is ensured first.
            InitializeUiDispatcher();

            // CardButton is created on the dispatcher thread because WPF objects belong to the
            // thread that creates them. ShowCard later reaches it through the same dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                card = new CardButton();
            });
        }

        /// <summary>
        /// Button handler; it ignores the view manager and printer it is given. If every group and
        /// root product turns out empty, GetMenuGroup returns null and that null is what gets sent.
        /// </summary>
        private void SendMenu(IViewManager vm, IReceiptPrinter rp)
        {
            HierarchicalMenu menu = PluginContext.Operations.GetHierarchicalMenu();
            // The menu's root products (those in no product group) are passed as root items;
            // everything else is reached through the product group recursion. Images are never
            // sent here because with_image is false.
            MenuGroup groups = GetMenuGroup(menu.Products.ToList(), menu.ProductGroups.ToList(),false);
            GazeWallet.SendMenu(groups);
        }

        // Not typed CardButton: a field of a WPF type keeps the plug-in class from loading where WPF can't.
        dynamic card;

        /// <summary>
        /// Each screen change is passed on to the card. Exceptions are logged here and not rethrown
        /// into the host's notification.
        /// </summary>
        public void OnNext(IScreen screen)
        {
            try
            {
                ShowCard(screen);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        private void ShowCard(IScreen screen)
        {
            // Invoke blocks the notifying thread until the card has handled the screen on the UI
            // thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                card.OrderScreen(screen);
            });
        }
        /// <summary>
        /// Example: a BONUS_DISCOUNT client with a stored sum of 200 gets a 200 bonus item, if none
        /// exists yet. BonusDiscountCalc then yields discount_sum, which is saved and added as a
        /// discount item if positive. A BONUS client takes only the first branch. Any other type
        /// goes through DiscountCalc only.
        /// </summary>
        public void PaymentScreen(IOrder order, IPointOfSale pos,IOperationService operations, IViewManager vm)
        {
            try
            {
                StorageData data = Storage.GetData(order.Id);
                if (data != null)
                {
                    // A bonus payment of the stored sum is added for BONUS and BONUS_DISCOUNT
                    // clients, only when that sum is positive and the order holds none yet.
                    if (data.client.type == "BONUS" || data.client.type == "BONUS_DISCOUNT")
                    {
                        if (data.sum > 0 && !order.Payments.Any(a => a.Type.Id == this.PaymentType.Id))
                        {
                            // Payment items are added under a user authenticated by the PIN of
                            // the Pin setting rather than the cashier in the current session.
                            operations.AddPaymentItem(data.sum, null, this.PaymentType, order, operations.AuthenticateByPin(Settings.Default.Pin));
                        }
                    }
                    // Every type except BONUS reaches the discount step, unknown types included.
                    // The discount is recalculated and saved on each visit to the payment screen,
                    // even when the discount item already exists.
                    if (data.client.type!="BONUS")
                    {
                        if (data.client.type == "BONUS_DISCOUNT")
                        {
                            // order.ResultSum and the priced lines from GetProducts are what the
                            // service bases the discount on.
                            var discount_response = GazeWallet.BonusDiscountCalc(data.client.number, order.ResultSum,GetProducts(order));
                            data.discount_sum = discount_response.discount_sum;
                            Storage.Save();
                        }
                        else
                        {
                            DiscountCalcResponse discount_response = GazeWallet.DiscountCalc(data.client.number, order.ResultSum, GetProducts(order));
                            data.discount_sum = discount_response.discount_sum;
                            Storage.Save();
                        }

                        // A zero or negative discount from the service adds no payment item, nor
                        // does a later visit once the order holds one.
                        if (data.discount_sum > 0 && !order.Payments.Any(a => a.Type.Id == this.DiscountPaymentType.Id))
                        {
                            operations.AddPaymentItem(data.discount_sum, null, this.DiscountPaymentType, order, operations.AuthenticateByPin(Settings.Default.Pin));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Always returns null, whether a wallet call ran, was skipped or failed. Errors are logged
        /// and not rethrown.
        /// </summary>
        public CashCheque CashChequePrinting(Guid orderId)
        {
            try
            {
                // The order is fetched before the storage check, so even orders with no stored
                // client data are looked up.
                IOrder order = PluginContext.Operations.GetOrderById(orderId);
                StorageData storage = Storage.GetData(orderId);
                if (storage != null)
                {
                    if (storage.client.type == "BONUS")
                    {
                        
                        // BONUS clients report the order total together with the stored bonus sum
                        // being spent.
                        GazeWallet.BonusPay(storage.client.number, order.ResultSum, storage.sum,GetProducts(order));
                    }
                    else if (storage.client.type == "BONUS_DISCOUNT")
                    {
                       
                        GazeWallet.BonusDiscountPay(storage.client.number, order.ResultSum, storage.sum,GetProducts(order));
                    }
                    else
                    {
                        // Any other client type reports only the total and the lines; no bonus sum
                        // is sent.
                        GazeWallet.DiscountPay(storage.client.number, order.ResultSum, GetProducts(order));
                    }

                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }

            return null;
        }
        /// <summary>
        /// Child groups are built first and then the group's own items. A group with neither
        /// returns null and is left out of its parent, so empty branches are pruned from the bottom
        /// up. For example, group A holding only inactive products plus an empty subgroup B yields
        /// null for both. The caller sets the name, so the root group's name stays null.
        /// </summary>
        private MenuGroup GetMenuGroup(List<IProduct> products, List<IProductGroup> categories,bool with_image)
        {
            MenuGroup group = new MenuGroup();
           
            group.categories = new List<MenuGroup>();
            foreach (IProductGroup category in categories)
            {
                MenuGroup child = GetMenuGroup(category.GetChildProducts(PluginContext.Operations).ToList(), category.GetChildGroups(PluginContext.Operations).ToList(),with_image);
                if (child != null)
                {
                    child.name = category.Name;
                    group.categories.Add(child);
                }
            }
            group.items = GetMenuProducts(products, with_image);
            // Both lists were just assigned, so the null-conditional checks amount to plain Count
            // == 0 tests.
            if (group.categories?.Count == 0)
            {
                if (group.items?.Count == 0)
                {
                    return null;
                }
            }
            return group;
        }
        /// <summary>
        /// Only active products whose type is Product are mapped. Inactive entries and other
        /// product types are skipped, which is why active always ends up true.
        /// </summary>
        public List<MenuItem> GetMenuProducts(List<IProduct> products, bool with_image)
        {
            List<MenuItem> items = new List<MenuItem>();
            foreach (IProduct product in products.Where(a => a.IsActive).Where(a=>a.Type==ProductType.Product))
            {
                MenuItem item = new MenuItem();
                item.id = product.Id;
                item.name = product.Name;
                item.price = product.Price;
                // A product without a category gets an empty string rather than null.
                item.category = product.Category?.Name ?? "";
                item.open_price = product.CanSetOpenPrice;
                item.description = product.Description;
                item.description_foreign = product.DescriptionForeign;
                item.expiration_time = product.ExpirationTime;
                item.food_value = new FootValue();
                item.food_value.caloricity = product.FoodValueCaloricity;
                item.food_value.carbohydrate = product.FoodValueCarbohydrate;
                item.food_value.fat = product.FoodValueFat;
                item.food_value.protein = product.FoodValueProtein;
                
                item.full_name = product.FullName;
                // The menu image is fetched for every product, even when with_image is false.
                // image_exists reports HasMenuImage whether or not image is filled.
                var menuImage = product.GetProductMenuImage();
                item.image_exists=product.HasMenuImage;
                // The single & evaluates both operands. Because the image was already fetched
                // above, the outcome is the same as with &&.
                if (menuImage != null & with_image)
                {
                    item.image = menuImage;
                }
                item.active = product.IsActive;
                item.unit_name = product.MeasuringUnitName;
                item.article = product.Number;
                item.tax = product.TaxPercent;
                item.type = product.Type.ToString();
                // scale is left null for products without one, and size is null when the scale has
                // no default size.
                if (product.Scale != null)
                {
                    item.scale = new Scale();
                    item.scale.name = product.Scale.Name;
                    item.scale.size = product.Scale.DefaultSize?.Name;
                }

                // When a product has no simple modifiers, simpleModificators stays null rather
                // than becoming an empty list; groupModificators below follows the same rule.
                var simpleModif = PluginContext.Operations.GetSimpleModifiersByProduct(product);
                if (simpleModif != null && simpleModif.Count > 0)
                {
                    item.simpleModificators = new List<SimpleModificator>();
                    foreach(ISimpleModifier modif in simpleModif)
                    {
                        SimpleModificator simpleModificator = new SimpleModificator();
                        simpleModificator.id = modif.Product.Id;
                        simpleModificator.name = modif.Product.Name;
                        simpleModificator.price = modif.Product.Price;
                        simpleModificator.max = modif.MaximumAmount;
                        simpleModificator.min = modif.MinimumAmount;
                        item.simpleModificators.Add(simpleModificator);

                    }
                }
                // Each group modifier carries its own minimum and maximum, plus the list of child
                // modifiers it offers with their own limits and prices.
                var groupModifs = PluginContext.Operations.GetGroupModifiersByProduct(product);
                if (groupModifs != null && groupModifs.Count > 0)
                {
                    item.groupModificators = new List<GroupModificator>();
                    foreach (IGroupModifier groupModifier in groupModifs)
                    {
                        GroupModificator groupModificator = new GroupModificator();
                        groupModificator.id = groupModifier.ProductGroup.Id;
                        groupModificator.name = groupModifier.ProductGroup.Name;
                        groupModificator.min = groupModifier.MinimumAmount;
                        groupModificator.max = groupModifier.MaximumAmount;
                        
                        groupModificator.modificators = new List<SimpleModificator>();
                        foreach(IChildModifier mds in groupModifier.Items)
                        {
                            groupModificator.modificators.Add(new SimpleModificator()
                            {
                                max = mds.MaximumAmount,
                                min = mds.MinimumAmount,
                                id = mds.Product.Id,
                                price = mds.Product.Price,
                                name = mds.Product.Name
                            });

                        }
                        item.groupModificators.Add(groupModificator);
                    }
                }
                items.Add(item);
            }
            return items;
        }
        /// <summary>
        /// Flattens an order into priced lines. Each product item is followed by its assigned
        /// modifiers. A compound item gives its primary and secondary components, each followed by
        /// its modifiers, and then the common modifiers. Example: a dish 2 × 150 with a free
        /// modifier and a 1 × 30 modifier yields three lines. The free one is dropped, leaving the
        /// dish at count 2 and unit 150, and the modifier at count 1 and unit 30.
        /// </summary>
        public static List<Product> GetProducts(IOrder order)
        {
            List<Product> products = new List<Product>();
            foreach (IOrderRootItem rootItem in order.Items)
            {
                if (rootItem is IOrderProductItem)
                {
                    IOrderProductItem product = (rootItem as IOrderProductItem);
                    products.Add(new Product() { count = product.Amount,id= product.Product.Id.ToString(),title=product.Product.Name,unit_cost=product.Price });

                    foreach (IOrderModifierItem modif in product.AssignedModifiers)
                    {
                        products.Add(new Product() { count = modif.Amount,id= modif.Product.Id.ToString(),title=modif.Product.Name,unit_cost=modif.Price });

                    }
                }
                if (rootItem is IOrderCompoundItem)
                {
                    IOrderCompoundItem compound = rootItem as IOrderCompoundItem;

                    if (compound.PrimaryComponent != null)
                    {
                        IOrderCompoundItemComponent component = compound.PrimaryComponent;
                        // Components take the compound item's Amount as their count rather than an
                        // amount of their own. The secondary component below does the same.
                        products.Add(new Product() { count = compound.Amount, id = component.Product.Id.ToString(), title = component.Product.Name, unit_cost = component.Price });

                        foreach (IOrderModifierItem modif in component.Modifiers)
                        {
                            products.Add(new Product() { count = modif.Amount, id = modif.Product.Id.ToString(), title = modif.Product.Name, unit_cost = modif.Price });
                        }
                    }
                    if (compound.SecondaryComponent != null)
                    {
                        IOrderCompoundItemComponent component = compound.SecondaryComponent;
                        products.Add(new Product() { count = compound.Amount, id = component.Product.Id.ToString(), title = component.Product.Name, unit_cost = component.Price });

                        foreach (IOrderModifierItem modif in component.Modifiers)
                        {
                            products.Add(new Product() { count = modif.Amount, id = modif.Product.Id.ToString(), title = modif.Product.Name, unit_cost = modif.Price });
                        }
                    }
                    foreach (IOrderModifierItem modif in compound.CommonModifiers)
                    {
                        products.Add(new Product() { count = modif.Amount, id = modif.Product.Id.ToString(), title = modif.Product.Name, unit_cost = modif.Price });

                    }
                }
            }

            // Lines with a zero or negative unit cost are removed, so free modifiers and
            // components never reach GazeWallet.
            return products.Where(a => a.unit_cost > 0).ToList();
        }
        /// <summary>
        /// Reacts only to updates that leave an order in Bill status. The value GetData returns is
        /// not used here.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> entity)
        {
            try
            {
                if (entity.EventType == EntityEventType.Updated)
                {
                    if (entity.Entity.Status == OrderStatus.Bill)
                    {
                        Storage.GetData(entity.Entity.Id);
                    }
                }
            
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Errors from either observed stream are logged; OnCompleted takes no action.
        /// </summary>
        public void OnError(Exception error)
        {
            PluginContext.Log.Error(error.ToString());
        }
        public void OnCompleted()
        {
        }
        /// <summary>
        /// Static, so it is shared by every instance in the process. It is set only by
        /// InitializeUiDispatcher when the plugin itself created the WPF Application.
        /// </summary>
        private static bool ownsUiDispatcher;

        /// <summary>
        /// Блокирующий метод, запускающий в отдельном потоке диспатчер и ожидающий полной его загрузки.
        /// Если на компьютере уже запущен диспатчер (в который могут попадать вызовы BeginInvoke и Invoke),
        /// то метод ничего не делает.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }
            // Set before the thread starts, so ShutdownUiDispatcher knows the Application is this
            // plugin's to stop.
            ownsUiDispatcher = true;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var t = new Thread(() =>
                {
                    // With OnExplicitShutdown, the Application keeps running with no windows open
                    // until BeginInvokeShutdown is queued.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown }; //Ensure WPF is initialized properly
                    StartupEventHandler startupHandler = null;
                    // The handler detaches itself after signalling, so it runs at most once.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                // WPF requires its UI thread to be single-threaded apartment, so the state is set
                // before Start.
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                // Waiting until Startup has fired guarantees Application.Current is set before
                // StartUi calls its Dispatcher.
                uiThreadStartedSignal.WaitOne();
            }
        }
        /// <summary>
        /// Неблокирующий метод, запускающий остановку диспатчера.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            // Only the dispatcher this plugin started is shut down; one the host runs is left alone.
            if (ownsUiDispatcher)
            {
                // The shutdown is queued on the dispatcher and this call returns without waiting
                // for it.
                Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            }
        }

        


    }

    /// <summary>
    /// Request shape for a bonus payment: the bonuses to use, the order sum, the card number and
    /// the priced product lines.
    /// </summary>
    public class BonusPayRequest
    {
        public decimal bonuses_use { get; set; }
        public decimal sum { get; set; }
        public string card_number { get; set; }
        public List<Product> products { get; set; }
    }

    /// <summary>
    /// Request shape for a discount payment; it has no bonus amount.
    /// </summary>
    public class DiscountPayRequest
    {
        public decimal sum { get; set; }
        public string card_number { get; set; }
        public List<Product> products { get; set; }
    }
    /// <summary>
    /// All amounts in this response are integers, unlike the decimal sums sent in the requests.
    /// </summary>
    public class BonusPayResponse
    {
        public int sum { get; set; }
        public int bonuses_used { get; set; }
        public int total { get; set; }
        public int bonuses_added { get; set; }
        public int bonuses_all { get; set; }
        public string current_loyalty_name { get; set; }
        public int current_loyalty_level { get; set; }
        public int bonus_percent { get; set; }
        public bool was_level_up { get; set; }
    }
    public class DiscountPayResponse
    {
        public int sum { get; set; }
        public int discount { get; set; }
        public int total { get; set; }
        public string current_loyalty_name { get; set; }
        public int current_loyalty_level { get; set; }
        public int discount_percent { get; set; }
        public bool was_level_up { get; set; }
    }

    public class BonusCalcResponse
    {
        public decimal max_bonuses_to_spent { get; set; }
        public decimal discount_sum { get; set; }
    }
    /// <summary>
    /// PaymentScreen copies discount_sum from this response into the stored order data.
    /// </summary>
    public class DiscountCalcResponse
    {
        public decimal discount_sum { get; set; }
    }
    /// <summary>
    /// Node of the menu tree sent by SendMenu. Nested groups go in categories and products in
    /// items.
    /// </summary>
    public class MenuGroup
    {
        public string name { get; set; }
        public List<MenuGroup> categories { get; set; }
        public List<MenuItem> items { get; set; }
    }
    /// <summary>
    /// Menu entry built by GetMenuProducts. The modifier lists are null when a product has none,
    /// and image is filled only when images are requested.
    /// </summary>
    public class MenuItem:SimpleItem
    {
        public List<SimpleModificator> simpleModificators { get; set; }
        public List<GroupModificator> groupModificators { get; set; }

        public string category { get; set; }
        public TimeSpan? expiration_time { get; set; }
        public bool open_price { get; set; }
        public string description { get; set; }
        public string description_foreign { get; set; }
        public byte[] image { get; set; }
        public string full_name { get; set; }
        public bool active { get; set; }
        public string unit_name { get; set; }
        public string article { get; set; }
        public decimal? tax { get; set; }
        public Scale scale { get; set; }
        public FootValue food_value { get; set; }
        public string type { get; set; }
        public bool image_exists { get; set; }
    }
    public class SimpleItem
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public decimal price { get; set; }
    }
    /// <summary>
    /// modificators is a public field, not a property. It starts as an empty list, and
    /// GetMenuProducts replaces it with a new one.
    /// </summary>
    public class GroupModificator :SimpleModificator
    {
        public List<SimpleModificator> modificators=new List<SimpleModificator>();
    }
    /// <summary>
    /// GetMenuProducts never sets amount, so it keeps its default of 0.
    /// </summary>
    public class SimpleModificator : SimpleItem
    {
        public decimal amount { get; set; }
        public int min { get; set; }
        public int max { get; set; }
    }
    public class Scale
    {
        public string name { get; set; }
        public string size { get; set; }
    }
    /// <summary>
    /// Nutrition values copied directly from the product's food-value fields.
    /// </summary>
    public class FootValue
    {
        public decimal caloricity { get; set; }
        public decimal carbohydrate { get; set; }
        public decimal fat { get; set; }
        public decimal protein { get; set; }
    }
}
