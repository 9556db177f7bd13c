/*
 * Keeps a per-order list of loyalty members in storage, keyed by order id, in which one member is
 * flagged main as the selected one. FindClient shows a card-search window on the UI dispatcher and
 * loops on errors, where the user may retry or register. It then merges the found member into the
 * stored list for the order. The other public methods reread and rewrite that stored list: they
 * pick the main member by phone number, remove the main member and promote another, or refresh
 * every member's details from the remote service.
 */
using System;
using System.Linq;
using System.Windows;
using Resto.Front.Api.LanleRa.Enums;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.LanleRa.Services
{
    internal class GarvoliaOperationsService : IGarvoliaOperationsService
    {
        private readonly IStorageService _storage;
        private readonly IGarvoliaService _garvolia;

        private readonly ISettingsService _settings;
        private readonly IPurchaseBuilder _purchaseBuilder;
        private readonly ISubmitPurchaseService _submitPurchase;

        public GarvoliaOperationsService(IStorageService storage, IGarvoliaService garvolia, ISettingsService settings, IPurchaseBuilder purchaseBuilder, ISubmitPurchaseService submitPurchase)
        {
            _storage = storage;
            _garvolia = garvolia;
            _settings = settings;
            _purchaseBuilder = purchaseBuilder;
            _submitPurchase = submitPurchase;
        }

        /// <summary>
        /// Returns null when the search window is closed, when the user cancels or registration
        /// fails, or when the found phone number is already stored for this order.
        /// Dispatcher.Invoke blocks until the modal window has been handled.
        /// </summary>
        public GarvoliaData FindClient(IOrder order)
        {
            PluginContext.Log.StartMethod();
            GarvoliaData result = null;

            Application.Current.Dispatcher.Invoke(() => result = ProcessFindCard(order));
            if (result != null)
            {
                result = ProcessStorage(result, order);
            }

            PluginContext.Log.FinishMethod();
            return result;
        }

        /// <summary>
        /// Ignores FindClient's result and reads storage afterwards, so if the search is cancelled
        /// it still returns the member already stored. It prefers the main member, then the first
        /// one, and gives null when the order has no data.
        /// </summary>
        public Membership FindAndSelectNewMember(IOrder order)
        {
            FindClient(order);
            var clients = _storage.GetData(order.Id)?.clients;
            return clients?.FirstOrDefault(a => a.main) ?? clients?.FirstOrDefault();
        }

        /// <summary>
        /// Exactly the members whose phone equals phoneNumber become main. If none matches, every
        /// member ends up unflagged.
        /// </summary>
        public void SelectMember(IOrder order, string phoneNumber)
        {
            var membershipData = _storage.GetData(order.Id);
            if (membershipData?.clients == null) return;
            foreach (var membership in membershipData.clients)
            {
                membership.main = membership.phoneNumber == phoneNumber;
            }
            _storage.AddOrUpdateData(membershipData);
        }

        /// <summary>
        /// Needs stored data with a non-null client list for the order. Example: [A, B(main), C]
        /// loses B and C becomes main. When the list empties, the order's data is removed, and if
        /// it has the office discount, that discount is deleted and the bonus payment cancelled.
        /// </summary>
        public Membership DeleteGuest(IOrder order)
        {
            var data = _storage.GetData(order.Id);
            var clients = data.clients;
            clients.RemoveAll(a => a.main);
            var newMain = clients.LastOrDefault();
            
            if (newMain == null)
            {
                _storage.RemoveData(order.Id);
                // Only the first discount whose type name equals the configured office discount
                // name is handled.
                var discount = order.Discounts.FirstOrDefault(d => d.DiscountType.Name == _settings.NameOfficeDiscount);
                if (!(discount is null))
                {
                    PluginContext.Operations.DeleteDiscount(discount, order, PluginContext.Operations.GetDefaultCredentials());
                    _submitPurchase.CancelPaymentBonuses(order);
                }
            }
            else
            {
                newMain.main = true;
                // The shortened list, with newMain flagged, is written back for this order.
                _storage.AddOrUpdateData(data);
            }

            return newMain;
        }

        /// <summary>
        /// Each pass opens a fresh FindCard window. Close returns null, ClientFound wraps the
        /// single membership, and Error defers to HandleErrorState. Any other state leaves retry
        /// false and ends the loop with a null result.
        /// </summary>
        private GarvoliaData ProcessFindCard(IOrder order)
        {
            PluginContext.Log.StartMethod();
            GarvoliaData result = null;

            bool retry;
            do
            {
                retry = false;
                var findCard = new FindCard(_settings, _garvolia, _purchaseBuilder) { Order = order };
                findCard.ShowDialog();

                PluginContext.Log.DebugInfo("findCard.State is", findCard.State);
                switch (findCard.State)
                {
                    case StateType.Close:
                        PluginContext.Log.FinishMethod("return null");
                        return null;
                    case StateType.Error:
                        if (HandleErrorState(findCard, order, out result))
                        {
                            retry = true;
                            PluginContext.Log.DebugWarn("retry = true");
                        }
                        else if (result is object)
                        {
                            PluginContext.Log.FinishMethod("result != null");
                            return result;
                        }
                        else
                        {
                            PluginContext.Log.FinishMethod("return null");
                            return null;
                        }
                        // Reached only when HandleErrorState asked for a retry, so the loop
                        // repeats.
                        break;
                    case StateType.ClientFound:
                        PluginContext.Log.FinishMethod();
                        return new GarvoliaData { orderId = order.Id, clients = new System.Collections.Generic.List<Membership>(1) { findCard.Result.membership } };
                }
            } while (retry);

            PluginContext.Log.FinishMethod();
            return result;
        }

        /// <summary>
        /// Returns true when the search should run again, and sets result only after a successful
        /// registration. Registering passes the English language value as the second argument.
        /// Success is judged solely by the follow-up member-details status being "ok", not by the
        /// Register response. Any other status means another search.
        /// </summary>
        private bool HandleErrorState(FindCard findCard, IOrder order, out GarvoliaData result)
        {
            PluginContext.Log.StartMethod();
            result = null;
            var firstHeader = Resources.strings.Customer_is_not_a_member;
            // Uses the first error message from the window's result, or a fixed fallback text.
            var secondHeader = findCard.Result?.errors?.FirstOrDefault()?.message ?? "Something wrong";
            // The tuple is (yes pressed, register pressed), and register is checked first.
            var (needRetry, needRegister) = ShowMessage(firstHeader, secondHeader, Resources.strings.Try_again, Resources.strings.Cancel, Resources.strings.Register);

            if (needRegister)
            {
                var language = Language.English.GetEnumValue();

                _garvolia.Register(findCard.Customer, language);

                var response = _garvolia.GetMemberDetails(new MemberDetailsRequest { customer = findCard.Customer, purchase = order == null ? null : _purchaseBuilder.GetPurchase(order) });
                if (response?.status == "ok")
                {
                    response.membership.customer = findCard.Customer;
                    result = new GarvoliaData { orderId = order.Id, clients = new System.Collections.Generic.List<Membership>(1) { response.membership } };
                    PluginContext.Log.FinishMethod("Registration was successful - do not try again");
                    return false;
                }
                else
                {
                    PluginContext.Log.FinishMethod("Need to try again");
                    return true;
                }
            }
            else if (needRetry)
            {
                PluginContext.Log.FinishMethod("User wants to try again");
                return true;
            }

            PluginContext.Log.FinishMethod("The user cancels the operation");
            return false;
        }

        /// <summary>
        /// Uses only the first client of the search result. Example: stored [A(main)] plus found B
        /// gives [A, B(main)]. The new entry copies just phone, customer and the main flag. The
        /// method returns the search result, not the merged list.
        /// </summary>
        private GarvoliaData ProcessStorage(GarvoliaData result, IOrder order)
        {
            PluginContext.Log.StartMethod();
            var client = result.clients?.FirstOrDefault();
            if (client == null)
            {
                return result;
            }



            var oldData = _storage.GetData(order.Id);
            if (oldData != null)
            {
                PluginContext.Log.DebugInfo($"Old is not null, adding {client.phoneNumber}");
                if (!(oldData.clients is null))
                {
                    foreach (var member in oldData.clients)
                    {
                        // A duplicate phone number stops the merge before anything is saved, and
                        // FindClient then returns null.
                        if (member.phoneNumber == client.phoneNumber)
                        {
                            PluginContext.Operations.AddWarningMessage("Duplicate client", "Garvolia");
                            return null;
                        }
                        member.main = false;
                    }
                }

                var newMember = new Membership { phoneNumber = client.phoneNumber, customer = client.customer, main = true };
                // The client list may be null, as the check above allows.
                oldData.clients ??= new System.Collections.Generic.List<Membership>();
                oldData.clients.Add(newMember);
                _storage.AddOrUpdateData(oldData);
            }
            else
            {
                PluginContext.Log.DebugInfo($"Old is null, adding {client.phoneNumber}" + $" orderId {result.orderId} ");
                // First member for this order: stored as returned, flagged main.
                client.main = true;
                _storage.AddOrUpdateData(result);
            }

            PluginContext.Log.FinishMethod();
            return result;
        }

        /// <summary>
        /// Runs the window through Dispatcher.Invoke, so it can be called off the UI thread and
        /// waits for the answer. The flags default to false if the window leaves them unset.
        /// </summary>
        public (bool, bool) ShowMessage(string caption, string text, string yes_text, string no_text, string register_text = null)
        {
            PluginContext.Log.StartMethod();
            var result = false;
            var register = false;

            Application.Current.Dispatcher.Invoke
            (
	            () =>
	            {
		            var window = new YesNoWindow(_settings, caption, text, yes_text, no_text, register_text);
		            window.ShowDialog();
		            result = window.Result;
		            register = window.Register;
	            }
            );
            PluginContext.Log.FinishMethod($"result is: {result}, register is {register}");
            return (result, register);
        }

        /// <summary>
        /// Rebuilds the stored list from fresh member details, one request per non-null customer.
        /// Example: three members, one without a customer, give two requests. Members whose
        /// response lacks a membership are dropped, and stored main flags are not carried over. Any
        /// exception yields null.
        /// </summary>
        public GarvoliaData UpdateData(IOrder order)
        {
            PluginContext.Log.StartMethod();
            try
            {
                var oldData = _storage.GetData(order.Id);
                if (oldData != null && oldData.clients != null)
                {
                    var customers = oldData.clients.Select(a => a.customer).Where(a => a != null).ToList();
                    var newClients = new System.Collections.Generic.List<Membership>();
                    foreach (var customer in customers)
                    {
                        // The purchase is rebuilt from the order for every customer.
                        var purchase = _purchaseBuilder.GetPurchase(order);
                        var response = _garvolia.GetMemberDetails(new
	                        MemberDetailsRequest { customer = customer, purchase = purchase });
                        if (!(response?.membership is null))
                        {
                            response.membership.customer = customer;
                            newClients.Add(response.membership);
                        }
                    }
                    oldData.clients = newClients;
                }

                _storage.AddOrUpdateData(oldData);

                PluginContext.Log.FinishMethod();
                return oldData;
            }
            catch (Exception e)
            {
                PluginContext.Log.DebugError(e);
                PluginContext.Log.FinishMethod("return null");
                return null;
            }
        }
    }
}
