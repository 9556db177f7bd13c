/*
 * Links the POS front to an external bonus system in both directions. A CardButton shown on the
 * order edit screen caches a card in Data. When billing or the payment screen starts, BeforeBill
 * turns that card into a discount or a card payment, records it in Payments and drops the Data
 * entry. When the cash cheque prints, orders with a Payments entry are sent back as XML. An
 * embedded HTTP server answers XML commands for pins, employees and orders, and a WPF dispatcher
 * is started if the host has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.ElveZo.Properties;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using HttpServer = Resto.Front.Api.GarvaVex.HttpServer;

namespace Resto.Front.Api.ElveZo
{
    [PluginLicenseModuleId(21016318)]
    public class ElveZo : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IDiscountCard>>, IObserver<IScreen>
    {
        /// <summary>
        /// Order id to card info cached by CardClient.LoadCard. An entry lives from the lookup
        /// until BeforeBill consumes it. It is static, so the window, the client and the
        /// notification handlers all share it.
        /// </summary>
        public static Dictionary<Guid, PCard29Info> Data { get; set; } = new Dictionary<Guid, PCard29Info>();
        /// <summary>
        /// Order id to what BeforeBill applied, with type "1" for a discount and "0" for a payment.
        /// CashChequePrinting sends a check only for orders that have an entry here.
        /// </summary>
        public static Dictionary<Guid, PaymentInfo> Payments { get; set; } = new Dictionary<Guid, PaymentInfo>();

        /// <summary>
        /// Created and used only inside Dispatcher.Invoke calls, because a WPF window belongs to
        /// the thread that created it. Being dynamic, Show(order) binds at run time to
        /// CardButton.Show(IOrder).
        /// </summary>
        private dynamic button;

        public void Dispose()
        {
            // Pops in reverse order of pushing, so notification subscriptions end first and the
            // HTTP server is disposed last.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
            // Runs after every subscription is gone, so no screen notification can reach a
            // dispatcher that is shutting down.
            ShutdownUiDispatcher();
        }

        const int ModuleId = 21016318;

        private readonly Stack<IDisposable> subscriptions;

        public ElveZo()
        {
            try
            {
                // If any later step throws, the catch only logs. Whatever was already pushed stays
                // in the stack and is still released by Dispose.
                subscriptions = new Stack<IDisposable>();
                // The server is pushed before Start so that it is disposed even when Start throws
                // on the configured port.
                var http_server = new HttpServer(20);
                http_server.ProcessRequest += Server_ProcessRequest;
                subscriptions.Push(http_server);
                // Passing this subscribes through the IObserver implementations below; the other
                // calls pass handler methods.
                subscriptions.Push(PluginContext.Notifications.DiscountCardChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.ServiceChequePrinted.Subscribe(ServiceChequePrinted));
                subscriptions.Push(PluginContext.Notifications.BeforeOrderBill.Subscribe(BeforeOrderBill));
                subscriptions.Push(
                    PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));
                subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrinting));
                http_server.Start(Settings.Default.port);
                InitializeUiDispatcher();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
        
        /// <summary>
        /// Static and set only when this plugin created the Application, so shutdown never stops a
        /// dispatcher owned by the host.
        /// </summary>
        private static bool ownsUiDispatcher;

        private static void InitializeUiDispatcher()
        {
            // When the host already runs a WPF Application, its dispatcher is reused and nothing
            // is started.
            if (Application.Current != null) return;
            ownsUiDispatcher = true;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the application running while no window is open,
                    // for example after CardButton hides.
                    var app = new Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
                    System.Windows.StartupEventHandler startupHandler = null;
                    startupHandler =
                        (s, e) =>
                        {
                            uiThreadStartedSignal.Set();
                            // The handler detaches itself so the signal is set exactly once.
                            app.Startup -= startupHandler;
                        };
                    app.Startup += startupHandler;
                    app.Run();
                });
                
                // WPF requires a single-threaded apartment on the thread that runs its dispatcher.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                
                // Blocks until Startup fires, so Application.Current is usable as soon as this
                // method returns.
                uiThreadStartedSignal.WaitOne();
            }
        }
        
        private static void ShutdownUiDispatcher()
        {
            // останавливается только диспатчер, запущенный плагином, а не диспатчер хоста
            if (!ownsUiDispatcher) return;
            // InvokeShutdown stops the message loop, and Join then waits for the UI thread to
            // exit. This must run on another thread, as Dispose does, or the Join would wait on
            // itself.
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }

        /// <summary>
        /// Called on every screen change. Invoke is synchronous, so the window exists before it is
        /// shown.
        /// </summary>
        public void OnNext(IScreen value)
        {
            if (value is IOrderEditScreen)
            {
                if (button == null) Application.Current.Dispatcher.Invoke(new Action(() => { button = new CardButton(); }));
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Show also clears the fields, so each order starts with an empty lookup.
                    button.Show(((IOrderEditScreen)value).Order);
                }));
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // On any other screen the window is hidden if it has been created.
                    if(button != null) button.Hide();
                }));
            }
        }

        [UsedImplicitly]
        public void ServiceChequePrinted((IOrder, IOperationService, IViewManager) context)
        {
            // All three billing hooks funnel into BeforeBill. Whichever fires first for an order
            // consumes its Data entry, so the later ones find nothing to apply.
            PluginContext.Log.Info("ServiceChequePrinted");
            BeforeBill(context.Item1, context.Item2);
        }

        [UsedImplicitly]
        public void NavigatingToPaymentScreen(
            (IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) ctx)
        {
            PluginContext.Log.Info("NavigatingToPaymentScreen");
            BeforeBill(ctx.Item1, ctx.Item3);
        }

        [UsedImplicitly]
        public void BeforeOrderBill((IOrder, IUser, IOperationService, IViewManager) context)
        {
            PluginContext.Log.Info("BeforeOrderBill");
            // This event's context also carries an operation service, but the plugin-wide
            // PluginContext.Operations is passed instead.
            BeforeBill(context.Item1, PluginContext.Operations);
        }

        /// <summary>
        /// Applies a cached card to the order, either as a discount named in the card data or as a
        /// card payment, and records the result in Payments. An order with no Data entry is left
        /// untouched.
        /// </summary>
        public void BeforeBill(IOrder order, IOperationService operations)
        {
            try
            {
                if (Data.ContainsKey(order.Id))
                {
                    var data = Data[order.Id];
                    // A named discount takes priority. The text "0" counts as no discount, so the
                    // payment branch is tried instead.
                    if (!string.IsNullOrEmpty(data.Discount) && data.Discount != "0")
                    {
                        // The discount type is matched by exact name against the card's Discount
                        // text. If no type matches, nothing is applied, but the entry is still
                        // removed below.
                        var discount_type = PluginContext.Operations.GetDiscountTypes()
                            .FirstOrDefault(a => a.Name == data.Discount);

                        if (discount_type != null)
                        {
                            operations.AddDiscount(discount_type, order,
                                operations.AuthenticateByPin(Settings.Default.default_pin));
                            // Dictionary.Add throws on an existing key, so an earlier record for
                            // this order is dropped first.
                            if (Payments.ContainsKey(order.Id)) Payments.Remove(order.Id);
                            // The sum is read from the order fetched again after AddDiscount. It
                            // falls back to 0 when no applied discount of that type is found.
                            var final_sum = operations.GetOrderById(order.Id).AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == discount_type.Id)?.DiscountSum ?? 0;
                            
                            Payments.Add(order.Id, new PaymentInfo
                            {
                                card_number = data.CardNumber,
                                type = "1",
                                sum = final_sum
                            });
                        }
                    }
                    else if (!string.IsNullOrEmpty(data.Summa) && data.Locked == "0")
                    {
                        // Summa is in hundredths, so "12345" becomes 123.45. Text that is not an
                        // integer throws, goes to the catch, and leaves the Data entry for a later
                        // event to retry.
                        var final_sum = (decimal)int.Parse(data.Summa) / 100;
                        // Caps the payment at the order total; with a balance of 123.45 and an
                        // order of 100.00, 100.00 is paid.
                        if (final_sum >= order.ResultSum) final_sum = order.ResultSum; 
                        if (Payments.ContainsKey(order.Id)) Payments.Remove(order.Id);
                        // The payment type is the one whose name equals the configured
                        // payment_type setting.
                        operations.AddPaymentItem(
                            final_sum,
                            new CardPaymentItemAdditionalData { CardNumber = data.CardNumber },
                            operations.GetPaymentTypes()
                                .FirstOrDefault(a => a.Name == Settings.Default.payment_type),
                            order, operations.AuthenticateByPin(Settings.Default.default_pin)
                        );
                        Payments.Add(order.Id, new PaymentInfo
                        {
                            card_number = data.CardNumber,
                            type = "0",
                            sum = final_sum
                        });
                        // Looks up an existing client whose card number starts with the card's
                        // number and takes the first match.
                        var cl = operations.SearchClients(data.CardNumber,
                            operations.AuthenticateByPin(Settings.Default.default_pin),
                            SearchType.StartsWith,
                            ClientFields.CardNumber).FirstOrDefault();
                        // A new client is created only when none matched and the card has a
                        // non-blank holder name.
                        if (cl == null && !string.IsNullOrWhiteSpace(data.Holder))
                        {
                            cl = operations.CreateClient(Guid.NewGuid(), data.Holder, null, data.CardNumber, null,
                                operations.AuthenticateByPin(Settings.Default.default_pin));
                        }
                        
                        if (cl != null)
                        {
                            // The order is fetched again because a payment was just added to it.
                            operations.AddClientToOrder(operations.GetOrderById(order.Id), cl, operations.AuthenticateByPin(Settings.Default.default_pin));
                        }
                        
                    }
                    // Reached for both branches and when neither applies, so each lookup is used
                    // at most once. An exception skips this line and keeps the entry.
                    Data.Remove(order.Id);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Builds the bonus-system check for an order and posts it to the accumulatereverse
        /// endpoint. Every path returns null; errors are logged.
        /// </summary>
        public CashCheque CashChequePrinting(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId);

                var doc = new Rkeeper
                {
                    ObjectDateTime = DateTime.Now.ToString()
                };

                // Station, mode and locale are fixed codes. The shift date is today's local date,
                // not the order's own date.
                doc.CHECK = new CHECK
                {
                    Stationcode = "1",
                    Chmode = "1",
                    Locale = "1049",
                    Shiftdate = DateTime.Now.ToString("yyyy-MM-dd"),
                    Restaurantcode = Settings.Default.restaurant_code
                };
                // Checknum falls back to "0" when the order has no fiscal cheque number.
                var order_num = order.FiscalChequeNumbers?.FirstOrDefault();
                
                doc.CHECK.CHECKDATA = new CHECKDATA
                {
                    Checknum = order_num.HasValue ? order_num.Value.ToString() : "0",
                    Tablename = order.Tables.FirstOrDefault()?.Number.ToString(),
                    Ordernum = order.Number.ToString(),
                    Guests = order.Guests.Count.ToString(),
                    Orderguid = order.Id.ToString()
                };

                doc.CHECK.CHECKDATA.CHECKPERSONS = new CHECKPERSONS();
                doc.CHECK.CHECKDATA.CHECKPERSONS.PERSON = new List<PERSON>();

                // Cashier and waiter are each added only when set, so the count can be 0, 1 or 2.
                if(order.Cashier != null)
                    doc.CHECK.CHECKDATA.CHECKPERSONS.PERSON.Add(new PERSON
                    {
                        Id = order.Cashier.Id.ToString(),
                        Name = order.Cashier.Name,
                        Role = "cashier"
                    });

                if(order.Waiter != null) 
                    doc.CHECK.CHECKDATA.CHECKPERSONS.PERSON.Add(new PERSON
                    {
                        Id = order.Waiter.Id.ToString(),
                        Name = order.Waiter.Name,
                        Role = "waiter"
                    });

                doc.CHECK.CHECKDATA.CHECKPERSONS.Count = doc.CHECK.CHECKDATA.CHECKPERSONS.PERSON.Count.ToString();

                doc.CHECK.CHECKDATA.CHECKLINES = new CHECKLINES();
                doc.CHECK.CHECKDATA.CHECKLINES.LINE = new List<LINE>();

                // Only product items that are not deleted are sent. Each is followed by one LINE
                // per assigned modifier, so a dish with two modifiers adds three lines.
                foreach (var item in order.Items.Where(a => a is IOrderProductItem).Select(a => a as IOrderProductItem)
                    .Where(a => !a.Deleted))
                {
                    var line = new LINE
                    {
                        Id = item.Product.Id.ToString(),
                        Code = item.Product.Number.ToString(),
                        Name = item.Product.Name,
                        Price = ((int)(item.Price * 100)).ToString(),
                        Quantity = item.Amount.ToString(),
                        Sum = ((int)(item.ResultSum * 100)).ToString()
                    };
                    doc.CHECK.CHECKDATA.CHECKLINES.LINE.Add(line);
                    var modifiers = item.AssignedModifiers;
                    if (modifiers != null && modifiers.Count > 0)
                    {
                        foreach (var mod in modifiers)
                        {
                            var modifierLine = new LINE
                            {
                                Id = mod.Product.Id.ToString(),
                                Code = mod.Product.Number.ToString(),
                                Name = mod.Product.Name,
                                Price = ((int)(mod.Price * 100)).ToString(),
                                Quantity = mod.Amount.ToString(),
                                Sum = ((int)(mod.ResultSum * 100)).ToString()
                            };
                            doc.CHECK.CHECKDATA.CHECKLINES.LINE.Add(modifierLine);
                        }
                    }
                }

                doc.CHECK.CHECKDATA.CHECKLINES.Count = doc.CHECK.CHECKDATA.CHECKLINES.LINE.Count.ToString();

                doc.CHECK.CHECKDATA.CHECKDISCOUNTS = new CHECKDISCOUNTS();
                doc.CHECK.CHECKDATA.CHECKDISCOUNTS.DISCOUNT = new List<DISCOUNT>();

                foreach (var discount in order.AppliedDiscounts)
                {
                    doc.CHECK.CHECKDATA.CHECKDISCOUNTS.DISCOUNT.Add(new DISCOUNT
                    {
                        Id = discount.Discount.DiscountType.Id.ToString(),
                        Name = discount.Discount.DiscountType.Name,
                        Sum = ((int)(discount.DiscountSum * 100)).ToString()
                    });
                }

                doc.CHECK.CHECKDATA.CHECKDISCOUNTS.Count = doc.CHECK.CHECKDATA.CHECKDISCOUNTS.DISCOUNT.Count.ToString();

                doc.CHECK.CHECKDATA.CHECKPAYMENTS = new CHECKPAYMENTS();
                doc.CHECK.CHECKDATA.CHECKPAYMENTS.PAYMENT = new List<PAYMENT>();

                foreach (var payment in order.Payments)
                {
                    doc.CHECK.CHECKDATA.CHECKPAYMENTS.PAYMENT.Add(new PAYMENT
                    {
                        Id = payment.Id.ToString(),
                        Name = payment.Type.Name,
                        Sum = ((int)(payment.Sum * 100)).ToString()
                    });
                }

                doc.RKTransactInfoEx = new List<RKTransactInfoEx>();
                // The check is only sent when BeforeBill recorded card data for this order.
                // Without it, the method returns before any network call.
                if (Payments.ContainsKey(order.Id))
                {
                    doc.RKTransactInfoEx.Add(new RKTransactInfoEx()
                    {
                        CardNumber = Payments[order.Id].card_number,
                        Card = Payments[order.Id].card_number,
                        Kind = Payments[order.Id].type,
                        Summa = ((int)(-Payments[order.Id].sum * 100)).ToString()
                    });
                }
                else
                {
                    // если нет доп данных, то не нужно отправлять чек на бонусную систему
                    return null;
                }

                // The XML is built and logged before the certificate check below, so it is logged
                // even when nothing is sent.
                var xml = FromObject(doc);
                PluginContext.Log.Info(xml);
                var client = new WebClient();
                var data = new System.Collections.Specialized.NameValueCollection
                {
                    { "ObjectID", order.Id.ToString() },
                    { "RequestData", xml }
                };

                // Finds a payment on the order whose type has the configured bonus payment type
                // name.
                var bonusPayment = order.Payments.Where(x => x.Type.Id == PluginContext.Operations.GetPaymentTypes()
                    .FirstOrDefault(a => a.Name == Settings.Default.payment_type).Id).FirstOrDefault();
                // если все оплаты выполнены не по карте,а есть оплата сертификатом
                if(bonusPayment == null && Payments.ContainsKey(orderId) && Payments[orderId].type == "0")
                {
                    PluginContext.Log.Info("Продажа сертификата");
                    return null;
                }
                
                var response = client.UploadValues(
                    $"{Settings.Default.callback.TrimEnd('/')}/v1/accumulatereverse",
                    data);

                // The reply is only logged; its content does not change what happens here.
                PluginContext.Log.Info(Encoding.UTF8.GetString(response));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Handles one request to the embedded server. A POST body is parsed as RK7Query,
        /// dispatched on its CMD, and answered with a serialized RK7QueryResult. Any other method
        /// gets a result with only its defaults. An exception not caught locally replaces the reply
        /// with Status "error" and the exception message.
        /// </summary>
        private void Server_ProcessRequest(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                var result = new RK7QueryResult();

                if (request.HttpMethod == "POST")
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        string raw_data = reader.ReadToEnd();
                        // The body of a CheckPin request is not logged, since it carries the pin
                        // in RefName.
                        PluginContext.Log.Info(raw_data.Contains("CheckPin") ? "CheckPin request" : raw_data);
                        RK7Query query = ToObject<RK7Query>(raw_data);
                        result.CMD = query.RK7CMD.CMD;
                        // These header values are fixed. NetName falls back to an empty string
                        // when the host name cannot be read.
                        result.WorkTime = "1";
                        result.ServerVersion = "1";
                        try
                        {
                            result.NetName = System.Net.Dns.GetHostName();
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error(ex.ToString());
                            result.NetName = "";
                        }

                        result.DateTime = DateTime.Now.ToString();
                        // An unrecognised CMD matches no case and returns the header fields with
                        // Status unset.
                        switch (query?.RK7CMD?.CMD)
                        {
                            case "CheckPin":
                                try
                                {
                                    string pin = query?.RK7CMD.RefName;
                                    PluginContext.Log.Info("Checking pin");
                                    // Any failure in authentication or user lookup is reported as
                                    // Status "Error" inside the normal reply, not through the
                                    // outer error path.
                                    ICredentials credentials = PluginContext.Operations.AuthenticateByPin(pin);
                                    result.Status = "Ok";
                                    var user = PluginContext.Operations.GetUser(credentials);
                                    PluginContext.Log.InfoFormat("Auth - "+ user.Name);
                                    result.Order = new Order()
                                    {
                                        WaiterID = user.Id.ToString()
                                    };
                                }
                                catch (Exception ex)
                                {
                                    PluginContext.Log.Error(ex.ToString());
                                    result.Status = "Error";
                                    result.ErrorText = ex.Message;
                                }
                                break;
                            case "GetRefData":

                                // Only the EMPLOYEES reference is served. Any other name throws
                                // into the outer catch.
                                if (query.RK7CMD.RefName == "EMPLOYEES")
                                {
                                    var users = PluginContext.Operations.GetUsers(false);
                                    result.RK7Reference = new RK7Reference() {ClassName = "TEmployees", Name= "EMPLOYEES"};
                                    result.RK7Reference.Items = new Items();
                                    result.Status = "Ok";
                                    result.RK7Reference.Items.Item = users
                                        .Select(a => new Item()
                                        {
                                            Name = a.Name, GUIDString = a.Id.ToString()
                                        }).ToList();
                                }
                                else
                                {
                                    throw new Exception("Ref name must me EMPLOYEES");
                                }

                                break;
                            case "GetSystemInfo":
                                result.Status = "Ok";
                                break;
                            case "GetOrderList":
                                PluginContext.Log.Info("GetOrderList");
                                result.Status = "Ok";
                                result.Visit = new List<Visit>();
                                // Lists New, Bill and Closed orders, each as a visit holding
                                // exactly one order. Finished is "1" only for closed orders.
                                foreach (var order in PluginContext.Operations.GetOrders(false, false)
                                    .Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill ||
                                                a.Status == OrderStatus.Closed).ToList())
                                {
                                    var visit = new Visit()
                                    {
                                        Finished = order.Status == OrderStatus.Closed ? "1" : "0",
                                        GuestsCount = order.Guests.Count.ToString(),
                                        Guid = order.Id.ToString()
                                    };

                                    visit.Orders = new Orders();
                                    visit.Orders.Order = new List<Order>();

                                    // Every table number is joined only for the log; TableCode
                                    // takes just the first table.
                                    var tables = order.Tables != null
                                        ? string.Join(",", order.Tables.Select(x => x.Number.ToString()))
                                        : string.Empty;
                                    PluginContext.Log.Info("Tables " + tables);

                                    var venue_order_info = new Order
                                    {
                                        OrderID = order.Id.ToString(),
                                        Guid = order.Id.ToString(),
                                        OrderName = order.Number.ToString(),
                                        TableCode = order.Tables?.FirstOrDefault()?.Number.ToString(),
                                        OrderSum = ((int)(100 * order.ResultSum)).ToString(),
                                        WaiterCode = order.Waiter?.Id.ToString()
                                    };
                                    visit.Orders.Order.Add(venue_order_info);
                                    result.Visit.Add(visit);
                                }

                                break;
                            case "GetOrder":
                                PluginContext.Log.Info("GetOrder");
                                // The id may arrive wrapped in braces or spaces, so "{…}" is
                                // trimmed before parsing. Text that is not a GUID makes Guid.Parse
                                // throw into the outer catch.
                                var extracted_guid =
                                    query.RK7CMD.Order.Guid.Trim(new[] { '{', '}', ' ' });
                                result.Status = "Ok";
                                result.Order = new Order();

                                var selectedOrder =
                                    PluginContext.Operations.GetOrderById(Guid.Parse(extracted_guid));

                                result.Order.Guid = selectedOrder.Id.ToString();
                                result.Order.OrderName = selectedOrder.Number.ToString();
                                result.Order.OrderSum = ((int)(100 * selectedOrder.ResultSum)).ToString();
                                result.Order.OpenTime = selectedOrder.OpenTime.ToString();
                                result.Order.Session = new List<Session>();

                                // Every item goes into a single session whose creator is the
                                // order's waiter; both creator fields are null when there is no
                                // waiter.
                                var session = new Session();
                                session.Creator = new Creator()
                                {
                                    Id = selectedOrder.Waiter?.Id.ToString(),
                                    Name = selectedOrder.Waiter?.Name
                                };

                                session.Dish = new List<Dish>();

                                foreach (var item in selectedOrder.Items
                                    .Where(a => a is IOrderProductItem)
                                    .Select(a => a as IOrderProductItem)
                                    .Where(a => !a.Deleted))
                                {
                                    var dish = new Dish
                                    {
                                        Id = item.Product.Id.ToString(),
                                        Guid = item.Product.Id.ToString(),
                                        Line_guid = item.Id.ToString(),
                                        Name = item.Product.Name,
                                        Price = item.Price.ToString(),
                                        Quantity = item.Amount.ToString(),
                                        Amount = ((int) (100 * item.ResultSum)).ToString()
                                    };
                                    session.Dish.Add(dish);
                                    var modifiers = item.AssignedModifiers;
                                    if (modifiers != null && modifiers.Count > 0)
                                    {
                                        foreach (var mod in modifiers)
                                        {
                                            var modifierDish = new Dish
                                            {
                                                Id = mod.Product.Id.ToString(),
                                                Guid = mod.Product.Id.ToString(),
                                                Line_guid = mod.Id.ToString(),
                                                Name = mod.Product.Name,
                                                Price = mod.Price.ToString(),
                                                Quantity = mod.Amount.ToString(),
                                                Amount = ((int)(100 * mod.ResultSum)).ToString()
                                            };
                                            session.Dish.Add(modifierDish);
                                        }
                                    }
                                }

                                session.Discount = new List<Discount>();
                                foreach (var discount in selectedOrder.AppliedDiscounts)
                                {
                                    session.Discount.Add(new Discount
                                    {
                                        Id = discount.Discount.DiscountType.Id.ToString(),
                                        Name = discount.Discount.DiscountType.Name,
                                        Amount = ((int)(100 * discount.DiscountSum)).ToString()
                                    });
                                }

                                result.Order.Session.Add(session);
                                break;
                            case "SaveOrder":
                                var extracted_guid2 =
                                    query.RK7CMD.Order.Guid.Trim(new[] { '{', '}', ' ' });

                                // Status is set before the checks below. If one throws, the outer
                                // catch writes a fresh error result instead.
                                result.Status = "Ok";

                                var order2 =
                                    PluginContext.Operations.GetOrderById(Guid.Parse(extracted_guid2));
                                // Only the first discount of the request's session is used, and
                                // its Code is taken as the discount type name.
                                var discount_name = query?.RK7CMD?.Session?.Discount?.FirstOrDefault()?.Code;
                                if (discount_name == null) throw new Exception("Некорректный формат запроса");
                                var discount_type = PluginContext.Operations.GetDiscountTypes()
                                    .FirstOrDefault(a => a.Name == discount_name);

                                if (discount_type == null) throw new Exception("Не найдена скидка " + discount_name);
                                
                                PluginContext.Operations.AddDiscount( discount_type, order2, PluginContext.Operations.AuthenticateByPin(Settings.Default.default_pin));
                                
                                break;
                        }
                    }
                }

                // The header is set before the body is written, since headers go out with the
                // first bytes of the body.
                response.Headers.Add("Content-Type", "application/xml");

                string data = FromObject(result);
                PluginContext.Log.Info(data);
                // Disposing the writer flushes the UTF-8 text into the response stream.
                using (StreamWriter writer = new StreamWriter(response.OutputStream, Encoding.UTF8))
                {
                    writer.Write(data);
                }

                response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.ToString());
                using (StreamWriter writer = new StreamWriter(context.Response.OutputStream, Encoding.UTF8))
                {
                    writer.Write(FromObject(new RK7QueryResult() {Status = "error", ErrorText = ex.Message}));
                }
            }
        }

        /// <summary>
        /// Returns null for any parse failure and logs it, so callers must expect null rather than
        /// an exception.
        /// </summary>
        public static T ToObject<T>(string data) where T : class
        {
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                return serializer.Deserialize(new StringReader(data)) as T;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
        }

        public static string FromObject<T>(T data) where T : class
        {
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                StringBuilder sb = new StringBuilder();
                serializer.Serialize(new StringWriter(sb), data);
                // XmlSerializer declares utf-16 when writing to a StringWriter. The declaration is
                // rewritten to utf-8 to match the bytes actually sent.
                return sb.ToString().Replace("utf-16", "utf-8");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Card change notifications are received through this subscription but ignored.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IDiscountCard> value)
        {
            
        }

        /// <summary>
        /// These do nothing and serve both observer interfaces, so errors and completion of either
        /// stream are ignored.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
