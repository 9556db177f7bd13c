/*
 * Exposes the loyalty plugin's actions to the front API as named external operations, most taking
 * a JSON request string and returning a serialized Response. StartAsync registers ten handlers
 * under one service name and keeps their disposables, and StopAsync disposes them together.
 * Handlers read and write per-order GarvoliaData through the storage service: CheckIn and Register
 * add a member fetched from Garvolia, GuestSelection moves the main flag, CheckOut drops an
 * order's data and GiftCodes records codes. Each string handler catches every exception and
 * returns its text in the error field instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Services.Cfg;
using Resto.Front.Api.LanleRa.Storages;
using Newtonsoft.Json;

namespace Resto.Front.Api.LanleRa.Services.ExternalOperations
{
    internal class ExternalOperationsManager : IHostedService
    {
        /// <summary>
        /// Every operation is registered under this single service name, so callers address an
        /// operation by the pair of service name and operation name.
        /// </summary>
        private const string ServiceName = "LanleRa";
        /// <summary>
        /// These strings are the names external callers send; renaming one makes callers using the
        /// old name stop reaching the handler.
        /// </summary>
        private const string OperationNameCheckIn = "Checkin";
        private const string OperationNameRegister = "Register";
        private const string OperationNameCheckout = "CheckOut";
        private const string OperationNameGetInfo = "Getinfo";
        private const string OperationNameGetImages = "GetImages";
        private const string OperationNameDiscount = "CalculateAndSetDiscount";
        private const string OperationNameGarvoliaOrders = "GetGarvoliaOrders";
        private const string OperationNameGuestSelection = "GuestSelection";
        private const string OperationNameGiftCodes = "GiftCodes";
        private const string OperationNameGuestData = "GuestData";

        private readonly IStorageService _storage;
        private readonly IGarvoliaService _garvolia;
        private readonly IPurchaseBuilder _purchaseBuilder;
        private readonly ISetDiscountsService _setDiscounts;
        private readonly ISettingsService _settings;
        /// <summary>
        /// Holds the disposable returned by each registration. Once disposed, a CompositeDisposable
        /// disposes anything added later at once, so calling StartAsync again on this instance
        /// after StopAsync leaves nothing registered.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        /// <summary>
        /// Only stores its dependencies; registration does not happen until StartAsync.
        /// </summary>
        public ExternalOperationsManager(IStorageService storage, IGarvoliaService garvolia, IPurchaseBuilder purchaseBuilder,
            ISetDiscountsService setDiscounts, ISettingsService settings)
        {
            _storage = storage;
            _garvolia = garvolia;
            _purchaseBuilder = purchaseBuilder;
            _setDiscounts = setDiscounts;
            _settings = settings;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Nine registrations state string request and response types explicitly; the last one
            // infers byte[] from GetGuestData's signature.
            _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameCheckIn, CheckIn));
            _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameRegister, Register));
            _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameCheckout, CheckOut));
            _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameGetInfo, GetInfo));
            _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameGetImages, GetImages));
            _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameDiscount, CalculateAndSetDiscount));
            _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameGarvoliaOrders, GetGarvoliaOrders));
            _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameGuestSelection, GuestSelection));
            _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, OperationNameGiftCodes, GiftCodes));
            _subscriptions.Add(PluginContext.Operations.RegisterExternalOperation(ServiceName, OperationNameGuestData, GetGuestData));

            // Registration is synchronous, so the host gets an already-completed task.
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Disposes all ten registration handles in one call.
            _subscriptions.Dispose();
            return Task.CompletedTask;
        }

        private string CheckIn((string request, string language, int apiVersion, Guid deviceId) args)
        {
            try
            {
                // request.order is the storage key; a null customer or order makes a later access
                // throw, which the catch turns into an error response.
                var request = JsonConvert.DeserializeObject<Request>(args.request);
                var data = _storage.GetData(request.order);
                // A duplicate is detected only by an equal phone number among the order's existing
                // clients.
                if (data != null && data.clients.Any(c => c.phoneNumber == request.customer.phoneNumber))
                {
                    // The error field carries a BaseResponse serialized to JSON text, so callers
                    // must deserialize the error string a second time.
                    return JsonConvert.SerializeObject(new Response { error = JsonConvert.SerializeObject(new BaseResponse { status = "error", errors = new List<Error> { new Error { code = "", message = "This customer has already been added to the order" } } }) });
                }
                // Member details are requested with a purchase built from the order's current
                // state.
                var response = _garvolia.GetMemberDetails(new MemberDetailsRequest
                {
                    customer = request.customer,
                    purchase = _purchaseBuilder.GetPurchase(PluginContext.Operations.GetOrderById(request.order), null)
                });
                // On an error status or a missing membership, Garvolia's whole response is
                // serialized into the error field and nothing is stored.
                if (response.status == "error" || response.membership == null)
                {
                    return JsonConvert.SerializeObject(new Response { error = JsonConvert.SerializeObject(response) });
                }
                // The request's customer replaces whatever customer the response carried.
                response.membership.customer = request.customer;
                response.membership.main = true;
                // The first member of an order creates its record; later members are appended.
                if (data == null)
                {
                    data = new GarvoliaData { orderId = request.order, clients = new List<Membership> { response.membership } };
                }
                else
                {
                    // Demoting all existing clients leaves the newcomer as the only main one: with
                    // A main and B, adding C gives A and B false and C true.
                    foreach (var membership in data.clients)
                    {
                        membership.main = false;
                    }
                    data.clients.Add(response.membership);
                }

                // Saved before replying, so a following GetInfo for the same order sees the new
                // client.
                _storage.AddOrUpdateData(data);
                return JsonConvert.SerializeObject(new Response { data = data });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new Response { error = ex.ToString() });
            }
        }

        private string Register((string request, string language, int apiVersion, Guid deviceId) args)
        {
            try
            {
                var request = JsonConvert.DeserializeObject<Request>(args.request);
                // Registration with Garvolia runs first; if it throws, the catch returns the error
                // and nothing is stored. The steps after it repeat CheckIn.
                _garvolia.Register(request.customer, request.quickRegistrationCode);
                var data = _storage.GetData(request.order);
                if (data != null && data.clients.Any(c => c.phoneNumber == request.customer.phoneNumber))
                {
                    return JsonConvert.SerializeObject(new Response { error = JsonConvert.SerializeObject(new BaseResponse { status = "error", errors = new List<Error> { new Error { code = "", message = "This customer has already been added to the order" } } }) });
                }
                var response = _garvolia.GetMemberDetails(new MemberDetailsRequest
                {
                    customer = request.customer,
                    purchase = _purchaseBuilder.GetPurchase(PluginContext.Operations.GetOrderById(request.order), null)
                });
                if (response.status == "error" || response.membership == null)
                {
                    return JsonConvert.SerializeObject(new Response { error = JsonConvert.SerializeObject(response) });
                }
                response.membership.customer = request.customer;
                response.membership.main = true;
                if (data == null)
                {
                    data = new GarvoliaData { orderId = request.order, clients = new List<Membership> { response.membership } };
                }
                else
                {
                    foreach (var membership in data.clients)
                    {
                        membership.main = false;
                    }
                    data.clients.Add(response.membership);
                }
                _storage.AddOrUpdateData(data);
                return JsonConvert.SerializeObject(new Response { data = data });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new Response { error = ex.ToString() });
            }
        }

        private string CheckOut((string request, string language, int apiVersion, Guid deviceId) args)
        {
            try
            {
                var request = JsonConvert.DeserializeObject<Request>(args.request);
                // Drops everything stored for the order; the reply is an empty Response with no
                // error.
                _storage.RemoveData(request.order);
                return JsonConvert.SerializeObject(new Response());
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new Response { error = ex.ToString() });
            }
        }

        private string GetInfo((string request, string language, int apiVersion, Guid deviceId) args)
        {
            try
            {
                var request = JsonConvert.DeserializeObject<Request>(args.request);
                // When nothing is stored for the order, data is null and the reply carries no data
                // and no error.
                var data = _storage.GetData(request.order);
                return JsonConvert.SerializeObject(new Response { data = data });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new Response { error = ex.ToString() });
            }
        }

        private string GetImages((string request, string language, int apiVersion, Guid deviceId) args)
        {
            try
            {
                // Flattens the assets of every client across all stored orders into key and image
                // pairs, skipping records without clients and clients without assets; Distinct
                // relies on Response.Image's own equality.
                List<Response.Image> images = _storage.GetData(default(bool?)).Where(x => x.clients != null)
                    .SelectMany(d => d.clients.Where(x => x.assets != null).SelectMany(c => c.assets.Select(s => new Response.Image
                    {
                        key = s.key,
                        image = s.image
                    })) ?? new List<Response.Image>())
                    .Distinct()
                    .ToList();
                // The same reply also carries the phone input settings, two UI flags and the
                // localized resource strings, so the UI gets its configuration in one call;
                // language_select is always sent as false.
                return JsonConvert.SerializeObject(new Response
                {
                    images = images,
                    phone_pattern = _settings.PhonePattern,
                    phone_text = _settings.PhoneDescription,
                    phone_prefix = _settings.PhonePrefix,
                    show_violation_of_assets_window = _settings.ShowViolationOfAssetsWindow,
                    check_identification = _settings.CheckIdentification,
                    language_select = false,
                    strings = new StringsData
                    {
                        Add_coupon = Resources.strings.Add_coupon,
                        Add_member = Resources.strings.Add_member,
                        App_ID = Resources.strings.App_ID,
                        AskMember = Resources.strings.AskMember,
                        Birthday = Resources.strings.Birthday,
                        Cancel = Resources.strings.Cancel,
                        Change_member = Resources.strings.Change_member,
                        Check_in = Resources.strings.Check_in,
                        Choose = Resources.strings.Choose,
                        Choose_language = Resources.strings.Choose_language,
                        ContinueIdentification = Resources.strings.ContinueIdentification,
                        Credit = Resources.strings.Credit,
                        Custom_ID = Resources.strings.Custom_ID,
                        Customer_is_not_a_member = Resources.strings.Customer_is_not_a_member,
                        Customer_not_found = Resources.strings.Customer_not_found,
                        Delete_guest = Resources.strings.Delete_guest,
                        Dutch = Resources.strings.Dutch,
                        English = Resources.strings.English,
                        Exchange_points_for_vouchers_of_products_NOT_on_the_ticket = Resources.strings.Exchange_points_for_vouchers_of_products_NOT_on_the_ticket,
                        Exchange_points_for_vouchers_of_products_on_the_ticket = Resources.strings.Exchange_points_for_vouchers_of_products_on_the_ticket,
                        French = Resources.strings.French,
                        Gift_List = Resources.strings.Gift_List,
                        Member_ID = Resources.strings.Member_ID,
                        Member_identification = Resources.strings.Member_identification,
                        OK = Resources.strings.OK,
                        Phone_number = Resources.strings.Phone_number,
                        Please_choose_language = Resources.strings.Please_choose_language,
                        Points = Resources.strings.Points,
                        Redeem_Codes = Resources.strings.Redeem_Codes,
                        Refresh_gifts = Resources.strings.Refresh_gifts,
                        Register = Resources.strings.Register,
                        SkipIdentification = Resources.strings.SkipIdentification,
                        Status = Resources.strings.Status,
                        Tags = Resources.strings.Tags,
                        Try_again = Resources.strings.Try_again,
                        Vouchers_of_products_NOT_on_the_ticket = Resources.strings.Vouchers_of_products_NOT_on_the_ticket,
                        Vouchers_of_products_on_the_ticket = Resources.strings.Vouchers_of_products_on_the_ticket
                    }
                });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new Response { error = ex.ToString() });
            }
        }

        private string CalculateAndSetDiscount((string request, string language, int apiVersion, Guid deviceId) args)
        {
            try
            {
                var request = JsonConvert.DeserializeObject<Request>(args.request);
                // The order is fetched fresh and the discount service applies its changes through
                // the live operations object; the second out value is discarded.
                _setDiscounts.Invoke(PluginContext.Operations.GetOrderById(request.order), PluginContext.Operations, out var results, out _);
                string text = null;
                // Aggregate throws on an empty sequence, so the texts are joined only when results
                // exist; otherwise error stays null and the reply means success.
                if (results.Count > 0)
                {
                    // Each result becomes a key and value line, for example two entries A with x
                    // and B with y give the text A: x and B: y on two lines.
                    text = results.Select(x => $"{x.Key}: {x.Value}").Aggregate((x, y) => x + "\n" + y);
                }

                return JsonConvert.SerializeObject(new Response { error = text });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new Response { error = ex.ToString() });
            }
        }

        private string GetGarvoliaOrders((string request, string language, int apiVersion, Guid deviceId) args)
        {
            try
            {
                // The same call GetImages uses; here only each record's orderId is kept.
                var list = _storage.GetData(default(bool?));
                return JsonConvert.SerializeObject(new Response { orders = list.Select(x => x.orderId).ToList() });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new Response { error = ex.ToString() });
            }
        }

        private string GuestSelection((string request, string language, int apiVersion, Guid deviceId) args)
        {
            try
            {
                var request = JsonConvert.DeserializeObject<Request>(args.request);
                // If nothing is stored for the order, data is null and the loop throws; the catch
                // returns that as error text.
                var data = _storage.GetData(request.order);

                // Clearing every flag first keeps at most one client marked main.
                foreach (var membership in data.clients)
                {
                    membership.main = false;
                }
                // With no phone match the first client becomes main; an empty client list leaves
                // client null and the next line throws into the catch.
                var client = data.clients.FirstOrDefault(c => c.phoneNumber == request.customer.phoneNumber) ?? data.clients.FirstOrDefault();
                client.main = true;
                // Persisted so later reads and GetGuestData return the new main client.
                _storage.AddOrUpdateData(data);
                return JsonConvert.SerializeObject(new Response { data = data });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new Response { error = ex.ToString() });
            }
        }

        private string GiftCodes((string request, string language, int apiVersion, Guid deviceId) args)
        {
            try
            {
                var request = JsonConvert.DeserializeObject<Request>(args.request);
                // A missing request or phone number stores nothing and still returns an empty
                // success Response.
                if (request != null && request.customer?.phoneNumber != null)
                {
                    // The phoneNumber field carries the codes as a JSON array of strings, for
                    // example a two-element array yields a list of two codes.
                    var list = JsonConvert.DeserializeObject<List<string>>(request.customer.phoneNumber);
                    // Codes are stored under the request's order with an empty list as the second
                    // argument.
                    _storage.AddRedeem(request.order, new List<string>(), list);
                }
                return JsonConvert.SerializeObject(new Response());
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new Response { error = ex.ToString() });
            }
        }

        /// <summary>
        /// Works on raw bytes, and it has no try/catch, so any exception here reaches the caller
        /// instead of an error Response.
        /// </summary>
        private byte[] GetGuestData((byte[] request, string language, int apiVersion, Guid deviceId) args)
        {
            // Guid's byte-array constructor needs exactly 16 bytes and throws ArgumentException
            // for any other length.
            var key = new Guid(args.request);
            var data = _storage.GetData(key);
            // The stored data is returned as UTF-8 JSON; if GetData returns null the bytes spell
            // the JSON literal null.
            return System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
        }
    }
}
