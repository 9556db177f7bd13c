/*
 * Builds the handler that registers a customer with Garvolia, fetches membership details for the
 * order's purchase, and adds that membership to the order's stored data as the main guest.
 * Registration runs first, before the stored data is checked for this customer. Errors from the
 * details call, and details without a membership, are returned with the whole details object
 * serialized into the error field.
 */
using Response;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Resto.Front.Api.LanleRa.Service.RegisterOperations
{
    internal static class RegisterRegisterOperation
    {
        public static Func<(string request, string clientId, int operationTimeout, Guid callerId), string> Invoke()
        {
            return (q) =>
            {
                try
                {
                    var request = JsonConvert.DeserializeObject<Model.Request>(q.request);
                    Garvolia.Register(request.customer, request.quickRegistrationCode);
                    var data = Resto.Front.Api.LanleRa.Storages.Storage.GetData(request.order);
                    // A guest in the stored data with the same phone number blocks the add. The
                    // error is a BaseResponse serialized to a string and nested inside the outer
                    // response's error field.
                    if (data != null && data.clients.Any(c => c.phoneNumber == request.customer.phoneNumber))
                    {
                        return JsonConvert.SerializeObject(new Response.Response()
                        {
                            error = JsonConvert.SerializeObject(new Model.BaseResponse { status = "error", errors = new System.Collections.Generic.List<Model.Error>() { new Model.Error() {
                                code = "", message = "This customer has already been added to the order"
                            } } })
                        });
                    }
                    // The purchase is built from the live order fetched by id, with null as the
                    // second argument to GetPurchase.
                    var detailes = Garvolia.GetMemberDetails(new Model.MemberDetailesRequest { customer = request.customer, purchase = GarvoliaOperations.GetPurchase(PluginContext.Operations.GetOrderById(request.order), null) });
                    if (detailes.status == "error" || detailes.membership == null)
                    {
                        return JsonConvert.SerializeObject(new Response.Response() { error = JsonConvert.SerializeObject(detailes) });
                    }
                    // The request's customer replaces whatever customer the details carried, and
                    // the new membership is marked main.
                    detailes.membership.customer = request.customer;
                    detailes.membership.main = true;
                    // With no stored data, a new record is created with this membership as its
                    // only guest. Otherwise every existing guest loses main first, so only the new
                    // guest is main.
                    if (data == null)
                    {
                        data = new Model.GarvoliaData()
                        {
                            orderId = request.order,
                            clients = new System.Collections.Generic.List<Model.Membership> { detailes.membership }
                        };
                    }
                    else 
                    {
                        foreach (var item in data.clients)
                        {
                            item.main = false;
                        }
                        data.clients.Add(detailes.membership);
                    }
                    // The new or updated record is saved before the response is built, so the
                    // returned data matches what is stored.
                    Resto.Front.Api.LanleRa.Storages.Storage.AddOrUpdateData(data);
                    return JsonConvert.SerializeObject(new Response.Response() { data = data});
                }
                catch (Exception exception)
                {
                    return JsonConvert.SerializeObject(new Response.Response() { error = exception.ToString() });
                }
            };
        }
    }
}
