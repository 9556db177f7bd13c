/*
 * Adds a loyalty customer to an order by asking Garvolia for membership details, priced against
 * the order's current purchase. The membership is then saved in the order's stored data. Only the
 * newest customer keeps main set to true. Both the duplicate case and remote failures put a
 * serialized BaseResponse into the error field, so callers parse error as nested JSON in either
 * case.
 */
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Storages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.LanleRa.Service.RegisterOperations
{
    static class RegisterCheckingOperation
    {
        public static Func<(string json, string accessToken, int timeoutMs, Guid frontId), string> Invoke() =>
                a =>
                {
                    try
                    {
                        var request = JsonConvert.DeserializeObject<Request>(a.json);
                        var data = Storage.GetData(request.order);
                        // Duplicates are detected by phone number alone; a stored order with no
                        // matching client falls through to the remote lookup.
                        if (data != null && data.clients.Any(c => c.phoneNumber == request.customer.phoneNumber))
                        {
                            return JsonConvert.SerializeObject(new Response
                            {
                                error = JsonConvert.SerializeObject(
                                    new BaseResponse
                                    {
                                        status = "error",
                                        errors = new List<Error>
                                        {
                                            new Error
                                            {
                                                code = string.Empty,
                                                message = "This customer has already been added to the order",
                                            },
                                        },
                                    }),
                            });
                        }

                        var response = Garvolia.GetMemberDetails(new MemberDetailesRequest { customer = request.customer, purchase = GarvoliaOperations.GetPurchase(PluginContext.Operations.GetOrderById(request.order)) });
                        // A response without a membership is treated as a failure even when its
                        // status is not "error".
                        if (response.status == "error" || response.membership == null)
                        {
                            return JsonConvert.SerializeObject(new Response { error = JsonConvert.SerializeObject(response) });
                        }

                        // The customer from the request overwrites whatever customer the
                        // membership came back with.
                        response.membership.customer = request.customer;
                        response.membership.main = true;
                        if (data == null)
                        {
                            data = new GarvoliaData { orderId = request.order, clients = new List<Membership> { response.membership } };
                        }
                        else
                        {
                            // Earlier clients are demoted so that the customer just added is the
                            // only one marked main.
                            foreach (var item in data.clients)
                            {
                                item.main = false;
                            }

                            data.clients.Add(response.membership);
                        }

                        // The first customer for an order creates its record; later ones update
                        // the same record.
                        Storage.AddOrUpdateData(data);
                        return JsonConvert.SerializeObject(new Response { data = data });
                    }
                    catch (Exception e)
                    {
                        return JsonConvert.SerializeObject(new Response { error = e.ToString() });
                    }
                };
    }
}
