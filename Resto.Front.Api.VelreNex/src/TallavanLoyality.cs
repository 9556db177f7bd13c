/*
 * Loyalty plugin entry point. The constructor remaps the SQL Server Compact provider, calls
 * CreateDB on both storage contexts, sets the culture and builds one TallavanUploader shared by
 * three payment processors, an order status notifier and the handlers, keeping every registration
 * in one CompositeDisposable that Dispose releases. Handlers pair uploader calls with
 * PluginHelpers.TallavanStorage: opening the payment screen redeems pending vouchers and drops
 * gift cards, entering order editing cancels a points reservation, cheque printing appends gift
 * card balances, and a plugins-menu button uploads the product tree. A WPF dispatcher thread
 * starts last when the host has none, and Dispose stops it before releasing subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows;
using Resto.Front.Api.VelreNex.PaymentProcessors;
using Resto.Front.Api.VelreNex.Properties;
using Resto.Front.Api.VelreNex.Resources;
using Resto.Front.Api.VelreNex.Sql;
using Resto.Front.Api.Attributes;
using System.Reactive.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using SQLCompact;
using Application = System.Windows.Application;
using Environment = System.Environment;
#pragma warning disable 1591

namespace Resto.Front.Api.VelreNex
{
    [PluginLicenseModuleId(21047018)]
    public sealed class TallavanLoyality : IFrontPlugin
    {
        /// <summary>
        /// Holds every registration the constructor adds, together with the uploader and notifier.
        /// If the constructor returns early after an exception, the entries added so far are still
        /// released by Dispose.
        /// </summary>
        private CompositeDisposable subscriptions;

        /// <summary>
        /// Label selector passed to ShowChooserPopup, so each PluginMenu item is shown by its Name.
        /// </summary>
        private readonly Func<PluginMenu, string> pluginMenuName = item => item.Name;

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TallavanLoyality"/> class.
        /// </summary>
        public TallavanLoyality()
        {
            // Runs before CreateDB and everything else, so that every provider lookup made
            // afterwards sees the remapped provider row.
            SQL40.Initialize();
            TallavanContext.CreateDB();
            QueueContext.CreateDB();

            terminal = PluginContext.Operations.GetHostTerminal();
            var culture = PluginContext.Operations.GetHostTerminalSettings().Culture;

            // Sets both the constructing thread and the defaults for threads created later to the
            // terminal culture, so resource strings and formatted numbers follow the host
            // settings.
            Thread.CurrentThread.CurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            global::System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
            global::System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;

            PluginHelpers.InitializeCollection();
            // A single uploader instance is shared by the processors, the notifier and all
            // handlers below.
            uploader = new TallavanUploader();
            subscriptions = new CompositeDisposable();

            try
            {
                // The notification delivers culture and UI culture as a tuple, and these are
                // passed on as the two arguments.
                subscriptions.Add(PluginContext.Notifications.CurrentCultureChanged.Subscribe(xc => { ReinitializeCultureSubscribe(xc.Item1, xc.Item2); }));

                _tallavanPaymentProcessor = new TallavanPaymentProcessor(uploader);
                _tallavanDiscountProcessor = new TallavanDiscountProcessor(uploader);
                _tallavanGiftCardProcessor = new TallavanGiftCardProcessor(uploader);

                _orderStatusChangeNotifier = new OrderStatusChangeNotifier(uploader);

                // Adding the uploader to subscriptions makes Dispose release it along with the
                // registrations.
                subscriptions.Add(uploader);

                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(_tallavanPaymentProcessor, false));
                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(_tallavanDiscountProcessor, false));
                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(_tallavanGiftCardProcessor, false));

                subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(ScreenChangedSubscribe));
                subscriptions.Add(_orderStatusChangeNotifier);

                subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosingSubscribe));

                subscriptions.Add(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrintingSubscribe));

                subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen(PluginHelpers.FrontName, AddButtonToOrderEditScreen, PluginHelpers.TallavanButtonImage));
                // Only Item2 of the returned pair is kept, as the registration to dispose.
                subscriptions.Add(PluginContext.Operations.AddButtonToPaymentScreen(PluginHelpers.FrontName, false, true, AddButtonToPaymentScreen, PluginHelpers.TallavanButtonImage).Item2);

                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(@"Tallavan : Load products", LoadProductsToTallavan));
                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(@"Tallavan : Reconnect", ReconnectTallavan));

                subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreenSubscribe));

                // Connects only after every handler and button is registered.
                uploader.Reconnect();
            }
            catch (LicenseRestrictionException ex)
            {
                // The early return skips the success log and the UI dispatcher start.
                // Registrations already added stay in subscriptions until Dispose.
                PluginContext.Log.Warn(ex.Message);
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.Warn(@"Loyality system '" + TallavanPaymentProcessor.name + @"':  wasn't registered. Reason: " + ex.Message);
                return;
            }
            PluginContext.Log.Info(@"Loyality system '" + TallavanPaymentProcessor.name + @"': has registered.");
            PluginContext.Log.Info(@"Loyality system '" + TallavanDiscountProcessor.name + @"': has registered.");
            // A failure here is only logged, and the plugin stays loaded without its own
            // dispatcher.
            try { InitializeUiDispatcher(); }
            catch (Exception ex) { PluginContext.Log.Warn(@"UI dispatcher not started: " + ex.Message); }
        }
        #endregion

        #region Dispose pattern

        /// <summary>
        /// Performs application-defined tasks associated with freeing,
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // The dispatcher is stopped first and its errors are only logged, so subscriptions are
            // disposed even when shutdown fails.
            try { ShutdownUiDispatcher(); }
            catch (Exception ex) { PluginContext.Log.Warn(@"UI dispatcher not stopped: " + ex.Message); }
            subscriptions?.Dispose();
        }
        #endregion

        #region Private Static

        #region InitializeUiDispatcher

        /// <summary>
        /// Set when InitializeUiDispatcher created the Application, so only that one is shut down.
        /// </summary>
        static bool uiDispatcherStarted;

        /// <summary>
        /// Запускает поток диспетчера WPF, если приложение ещё не создано.
        /// </summary>
        static void InitializeUiDispatcher()
        {
            // When the host already has an Application, none is created and uiDispatcherStarted
            // stays false.
            if (Application.Current != null)
                return;

            // The signal is disposed only after WaitOne has returned, by which time Set has
            // already been called on the UI thread.
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the dispatcher running without any window until
                    // ShutdownUiDispatcher calls InvokeShutdown.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                    // The handler is declared as null first so that the lambda can refer to itself
                    // and detach after its single run.
                    StartupEventHandler startupHandler = null;
                    startupHandler = (sender, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };

                    app.Startup += startupHandler;

                    // Run blocks the new thread and pumps its dispatcher until shutdown.
                    app.Run();
                });

                // WPF needs a single-threaded apartment thread, and the apartment must be set
                // before Start.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // Blocks the constructor until Startup has fired, so the dispatcher is already
                // running when initialization continues.
                uiThreadStartedSignal.WaitOne();
                uiDispatcherStarted = true;
            }
        }

        #endregion

        #region ShutdownUiDispatcher

        /// <summary>
        /// Stops only a dispatcher created by InitializeUiDispatcher and returns after its thread
        /// has ended, so Dispose releases subscriptions with no plugin UI thread still running.
        /// </summary>
        static void ShutdownUiDispatcher()
        {
            // An Application that belongs to the host, not created here, is left running.
            if (!uiDispatcherStarted || Application.Current == null)
                return;

            // Join waits for the dispatcher thread to exit.
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }
        #endregion

        #endregion

        #region Subscribe methods

        #region CafeSessionClosingSubscribe

        /// <summary>
        /// At cafe session close the local storage is cleaned. The printer and view manager in the
        /// tuple are not used.
        /// </summary>
        private void CafeSessionClosingSubscribe(ValueTuple<IReceiptPrinter, IViewManager> obj)
        {
            PluginContext.Log.Info(@"CafeSessionClosingSubscribe :: Cleaning database...");
            PluginHelpers.TallavanStorage.CleanDataBase();
            PluginContext.Log.Info(@"CafeSessionClosingSubscribe :: Database cleaned.");
        }
        #endregion

        #region CashChequePrintingSubscribe

        /// <summary>
        /// Печать остатков на подарочных картах заказа в чеке.
        /// </summary>
        private CashCheque CashChequePrintingSubscribe(Guid orderId)
        {
            // A CashCheque is returned for every order; when the order has no gift cards, its
            // AfterCheque stays unset.
            CashCheque cashCheque = new CashCheque();

            List<GiftCards> giftCardsInOrder = PluginHelpers.TallavanStorage.GetGiftCardsInOrder(orderId);

            if (giftCardsInOrder != null && giftCardsInOrder.Any())
            {
                // Builds a center element holding a line break, the front name as header, and an
                // f0 element with a card and balance heading, a separator line, one pair per gift
                // card and a closing line.
                var xClose = new XElement("center");

                // перевод строки
                xClose.Add(new XElement("np"));

                // заголовок
                xClose.Add(new XElement("f1", PluginHelpers.FrontName));

                var stackCard = new XElement("f0");

                PluginContext.Log.Debug("CashChequePrintingSubscribe :: started.");

                stackCard.Add(new XElement("pair", new XAttribute("left", Language.CashChequePrintingSubscribe_CardNo), new XAttribute("right", Language.CashChequePrintingSubscribe_Balance)));

                // линия разделитель
                stackCard.Add(new XElement("line"));

                foreach (var GiftCardInOrder in giftCardsInOrder)
                {
                    // A missing balance prints as 0.00. The format uses the current culture set in
                    // the constructor, so 12.5 prints as 12.50, or as 12,50 under a culture with a
                    // decimal comma.
                    stackCard.Add(new XElement("pair",
                        new XAttribute("left", GiftCardInOrder.GiftCard),
                        new XAttribute("right", GiftCardInOrder.Balance.GetValueOrDefault().ToString("0.00"))));
                }

                // линия разделитель
                stackCard.Add(new XElement("line"));

                xClose.Add(stackCard);

                cashCheque.AfterCheque = xClose;

                PluginContext.Log.Debug("CashChequePrintingSubscribe :: finished.");
            }
            return cashCheque;
        }
        #endregion

        #region AddButtonToOrderEditScreen

        private void AddButtonToOrderEditScreen(ValueTuple<IOrder, IOperationService, IViewManager> obj)
        {
            PluginContext.Log.Debug("AddButtonToOrderEditScreen  started.");

            // The order edit and payment buttons offer the same PluginOrderScreenMenu, and a null
            // choice ends the handler without any action.
            var menu = obj.Item3.ShowChooserPopup(Language.AddButtonToOrderEditScreen_DoAction, PluginMenu.PluginOrderScreenMenu, pluginMenuName, null);

            if (menu == null) return;

            // Id 10001 runs the client action and 10002 runs the voucher action; any other Id does
            // nothing.
            switch (menu.Id)
            {
                case 10001:
                    MenuHelper.AddOrDeleteUserInOrder(uploader, obj.Item1, obj.Item2, obj.Item3);
                    break;
                case 10002:
                    MenuHelper.AddOrDeleteVoucherInOrder(uploader, obj.Item1, obj.Item2, obj.Item3);
                    break;
            }

            PluginContext.Log.Debug("AddButtonToOrderEditScreen finished.");
        }
        #endregion

        #region AddButtonToPaymentScreen

        /// <summary>
        /// Uses the same menu as the order edit button, but each action gets true as its last
        /// argument. The fourth tuple item is not used.
        /// </summary>
        private void AddButtonToPaymentScreen(ValueTuple<IOrder, IOperationService, IViewManager, ValueTuple<Guid, string, bool, string>> obj)
        {
            PluginContext.Log.Debug("AddButtonToPaymentScreen  started.");

            var menu = obj.Item3.ShowChooserPopup(Language.AddButtonToOrderEditScreen_DoAction, PluginMenu.PluginOrderScreenMenu, pluginMenuName, null);

            if (menu == null) return;

            switch (menu.Id)
            {
                case 10001:
                    MenuHelper.AddOrDeleteUserInOrder(uploader, obj.Item1, obj.Item2, obj.Item3, true);
                    break;
                case 10002:
                    MenuHelper.AddOrDeleteVoucherInOrder(uploader, obj.Item1, obj.Item2, obj.Item3, true);
                    break;
            }

            PluginContext.Log.Debug("AddButtonToPaymentScreen finished.");
        }
        #endregion

        #region GetAndAddGroupsTreeAsString

        /// <summary>
        /// Lazy recursive iterator: remote groups are created and products posted only while the
        /// sequence is enumerated, depth first, with each group before its children. A group
        /// numbered 5 named Drinks is looked up remotely as (5) Drinks and created if missing, and
        /// its products are sent to the first group returned. Every yielded TallavanGroups carries
        /// id 0.
        /// </summary>
        IEnumerable<TallavanGroups> GetAndAddGroupsTreeAsString(IProductGroup productGroup)
        {
            var products = PluginContext.Operations.TryGetChildProductsByProductGroup(productGroup);
            var tallavanProductGroup = new TallavanGroups(0, @"(" + productGroup.Number + @") " + productGroup.Name);
            // The lookup name must match the posted GroupName exactly, because the second lookup
            // finds the new group by that same text.
            var tallavanGroups = uploader.GetProductGroups(new ApiProductGetProductGroupsRequest(@"(" + productGroup.Number + @") " + productGroup.Name));
            if (tallavanGroups == null)
            {
                if (!uploader.PostProductGroups(new ApiProductPostProductGroupRequest
                {
                    GroupName = @"(" + productGroup.Number + @") " + productGroup.Name
                }))
                {
                    // Thrown from inside the enumeration, so it surfaces in the AddRange call of
                    // LoadProductsToTallavan and is caught there.
                    throw new ServerConnectionException(@"Connection failed");
                }

                // If the group still cannot be found after creation, the next use of
                // tallavanGroups[0] throws.
                tallavanGroups = uploader.GetProductGroups(new ApiProductGetProductGroupsRequest(@"(" + productGroup.Number + @") " + productGroup.Name));
            }

            // Products are sent before the group is yielded, so a failure stops the walk before
            // any child group is reached.
            if (products != null)
                SendProductsToTallavan(products, tallavanGroups[0]);
            yield return tallavanProductGroup;
            var childsProductGroup = productGroup.TryGetChildGroups();
            if (childsProductGroup != null && childsProductGroup.Any())
            {
                foreach (var g in childsProductGroup)
                {
                    // Child groups are flattened into this sequence, so a single AddRange call
                    // covers the whole subtree.
                    foreach (var t in GetAndAddGroupsTreeAsString(g))
                    {
                        yield return t;
                    }
                }
            }
        }
        #endregion

        #region LoadProductsToTallavan

        /// <summary>
        /// Plugins-menu action that walks the hierarchical menu. Every product group subtree is
        /// uploaded first, and then the top-level products go to the group named by
        /// Settings.Default.FirstLevelMenu.
        /// </summary>
        private void LoadProductsToTallavan(ValueTuple<IViewManager, IReceiptPrinter> obj)
        {
            #region Level 1

            obj.Item1.ChangeProgressBarMessage(Language.LoadProductsToTallavan_GetDataFromBraratro);
            var groupsList = new List<TallavanGroups>
            {
                new TallavanGroups(0, Settings.Default.FirstLevelMenu)
            };
            var menu = PluginContext.Operations.GetHierarchicalMenu();

            try
            {
                // Top-level products are sent only when the menu has at least one product group.
                if (menu.ProductGroups != null && menu.ProductGroups.Any())
                {
                    foreach (var menuProductGroup in menu.ProductGroups)
                    {
                        // AddRange enumerates the iterator to the end, and that is what triggers
                        // the uploads; without it no group or product would be sent.
                        groupsList.AddRange(GetAndAddGroupsTreeAsString(menuProductGroup));
                    }

                    var tallavanGroups = uploader.GetProductGroups(new ApiProductGetProductGroupsRequest(Settings.Default.FirstLevelMenu));

                    if (tallavanGroups == null)
                    {
                        // The result of this post is ignored, and the second lookup below decides
                        // whether the group exists.
                        uploader.PostProductGroups(new ApiProductPostProductGroupRequest { GroupName = Settings.Default.FirstLevelMenu });
                        tallavanGroups = uploader.GetProductGroups(new ApiProductGetProductGroupsRequest(Settings.Default.FirstLevelMenu));
                    }
                    if (tallavanGroups == null)
                    {
                        // Caught below like any other failure in this block, which shows one popup
                        // and logs the exception. Groups and products already sent stay on the
                        // server.
                        throw new Exception(@"Group not received from Tallavan.");
                    }

                    if (menu.Products != null && menu.Products?.Any() == true)
                        SendProductsToTallavan(menu.Products, tallavanGroups[0]);
                }
            }
            catch (Exception e)
            {
                obj.Item1.ShowErrorPopup(Language.LoadProductsToTallavan_NoConnection);
                PluginContext.Log.Error(@"LoadProductsToTallavan", e);
            }

            #endregion
        }

        /// <summary>
        /// Collects into one request each product that is included in a menu section of this
        /// terminal's group, all under the given remote group. With three products of which only
        /// one has such a section, one entry is posted; with none, no request is made. A failed
        /// post throws ServerConnectionException.
        /// </summary>
        private void SendProductsToTallavan(IReadOnlyList<IProduct> products, ListProductGroup tallavanGroup)
        {
            var request = new ApiProductPostRequest();
            var terminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
            foreach (var product in products)
            {
                var includedInMenuSectionsByProduct = PluginContext.Operations.GetIncludedInMenuSectionsByProduct(product);
                var isInTerminalsGroup = false;
                // A product with no menu sections never matches and is skipped.
                foreach (var s in includedInMenuSectionsByProduct)
                {
                    if (s.TerminalsGroup.Id == terminalsGroup.Id)
                    {
                        isInTerminalsGroup = true;
                        break;
                    }
                }
                if (!isInTerminalsGroup) continue;

                request.ProductsList.Add(new ProductsList
                {
                    Description = product.Name,
                    GroupId = tallavanGroup.GroupId,
                    GroupName = tallavanGroup.GroupName,
                    Price = product.Price,
                    ProductCode = product.Number
                });
            }
            if (!request.ProductsList.Any()) return;
            if (uploader.PostProducts(request)) return;
            throw new ServerConnectionException(@"Products not load to Tallavan. No connection with server.");
        }
        #endregion

        #region NavigatingToPaymentScreenSubscribe

        /// <summary>
        /// Before the payment screen opens, each voucher in the order that has no RedemptionID is
        /// redeemed through the uploader. Rejected or unanswered vouchers are deleted from local
        /// storage, and accepted ones are stored from the response. The voucher sum is then
        /// recalculated, and all gift cards of the order are removed from local storage.
        /// </summary>
        private void NavigatingToPaymentScreenSubscribe(ValueTuple<IOrder, IPointOfSale, IOperationService, IViewManager, Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext> obj)
        {
            List<Vouchers> vouchersInOrder = PluginHelpers.TallavanStorage.GetAllVouchersInOrder(obj.Item1.Id);

            if (vouchersInOrder != null && vouchersInOrder.Any())
            {
                obj.Item4.ChangeProgressBarMessage(Language.NavigatingToPaymentScreenSubscribe_WorkingWithVouchers);

                foreach (var voucher in vouchersInOrder)
                {
                    // Vouchers with a RedemptionID are skipped, so opening the payment screen
                    // again does not redeem them twice.
                    if (string.IsNullOrEmpty(voucher.RedemptionID))
                    {
                        var id = default(long?);
                        // The client id stays null when the voucher has no client.
                        if (voucher.Clients != null) id = voucher.Clients.CustomerId;

                        ApiBasketRedeemBenefitRequest postRequest = PluginHelpers.PrepareBasket(obj.Item1.Id, voucher.Voucher, id, uploader.LocationID);
                        ApiBasketRedeemBenefitResponse response = uploader.PostBasketRedeemBenefit(postRequest);

                        if (response == null || !response.Response)
                        {
                            PluginHelpers.TallavanStorage.DeleteVoucher(obj.Item1.Id, voucher.Voucher);
                        }
                        else
                        {
                            PluginHelpers.TallavanStorage.UpdateVoucher(response);
                        }
                    }

                }

                // Runs once after all vouchers are processed, including when every voucher was
                // deleted.
                PluginHelpers.RecalculateVoucherSum(obj.Item1.Id, obj.Item3);
            }

            List<GiftCards> giftCardsInOrder = PluginHelpers.TallavanStorage.GetGiftCardsInOrder(obj.Item1.Id);

            if (giftCardsInOrder.Any())
            {
                obj.Item4.ChangeProgressBarMessage(Language.NavigatingToPaymentScreenSubscribe_RemoveGiftCards);

                foreach (var giftCardInOrder in giftCardsInOrder)
                {
                    PluginHelpers.TallavanStorage.DeleteGiftCardFromOrder(obj.Item1.Id, giftCardInOrder.GiftCard);
                }
            }
        }
        #endregion

        #region ReconnectTallavan

        private void ReconnectTallavan(ValueTuple<IViewManager, IReceiptPrinter> obj)
        {
            uploader.Reconnect();
        }
        #endregion

        #region ReinitializeCultureSubscribe

        /// <summary>
        /// Culture and UI culture come from the host settings only when both arguments are null;
        /// otherwise the given values are applied as they are.
        /// </summary>
        void ReinitializeCultureSubscribe(
            global::System.Globalization.CultureInfo culture = null,
            global::System.Globalization.CultureInfo uiCulture = null)
        {
            if (culture == null && uiCulture == null)
            {
                var settings = PluginContext.Operations.GetHostTerminalSettings();

                culture = settings.Culture;
                uiCulture = settings.UICulture;
            }

            // Applies to the current thread and to threads created later.
            global::System.Globalization.CultureInfo.CurrentCulture = culture;
            global::System.Globalization.CultureInfo.CurrentUICulture = uiCulture;
            global::System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            global::System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }

        #endregion

        #region ScreenChangedSubscribe

        /// <summary>
        /// Entering the order edit screen cancels a points reservation held for the order's client.
        /// The local code is removed only after the uploader confirms the cancel, so a failed
        /// cancel keeps the code for the next visit to this screen.
        /// </summary>
        private void ScreenChangedSubscribe(IScreen screen)
        {
            if (screen is IOrderEditScreen)
            {
                PluginContext.Operations.TryEditCurrentOrder(obj =>
                {
                    Clients client = MenuHelper.GetClientFromOrder(obj.Item1);

                    if (client != null)
                    {
                        // A code of 0 or less means there is no reservation to cancel.
                        long code = MenuHelper.GetPointsReservationCodeFromOrder(obj.Item1, client.CustomerId);

                        if (code > 0)
                        {
                            if (uploader.LoyaltyCancelReservePoints(code))
                            {
                                MenuHelper.DeletePointsReservationCodeFromOrder(obj.Item1, client.CustomerId);

                                PluginContext.Log.Info($@"ScreenChangedSubscribe.TryEditCurrentOrder :: Remove reservation code {code} from order #{obj.Item1.Number} ({obj.Item1.Id}) completed.");
                            }
                            else
                            {
                                PluginContext.Log.Warn($@"ScreenChangedSubscribe.TryEditCurrentOrder :: Remove reservation code {code} from order #{obj.Item1.Number} ({obj.Item1.Id}) not completed.");
                            }
                        }
                    }
                });
            }
        }
        #endregion

        #endregion
        #region Support

        private readonly ITerminal terminal;
        /// <summary>
        /// Created in the constructor and shared by every processor, the notifier and the handlers.
        /// </summary>
        private TallavanUploader uploader;
        private OrderStatusChangeNotifier _orderStatusChangeNotifier;
        private TallavanPaymentProcessor _tallavanPaymentProcessor;
        private TallavanDiscountProcessor _tallavanDiscountProcessor;
        private TallavanGiftCardProcessor _tallavanGiftCardProcessor;

        #endregion
    }
}
#pragma warning restore 1591
