/*
 * Builds the handler that stores redeem codes for an order. The codes arrive as a JSON array of
 * strings carried in the customer's phone number field.
 */
using Response;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.LanleRa.Storages;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.LanleRa.Service.RegisterOperations
{
    internal static class RegisterGiftCodesOperation
    {
        public static Func<(string request, string clientId, int operationTimeout, Guid callerId), string> Invoke()
        {
            return (q) =>
            {
                try
                {
                    var request = JsonConvert.DeserializeObject<Model.Request>(q.request);

                    // A JSON null request, a missing customer or a missing phone number is not
                    // treated as an error: nothing is stored and an empty response is returned.
                    if (request != null)
                    {
                        if (request.customer?.phoneNumber != null)
                        {
                            var list = JsonConvert.DeserializeObject<List<string>>(request.customer.phoneNumber);
                            // The first list passed is always empty; only the decoded codes fill
                            // the second list.
                            Storage.AddRedeem(request.order, new List<string>(), list);
                        }
                    }
                    // Success returns a response with every field left at its default.
                    return JsonConvert.SerializeObject(new Response.Response() { });
                }
                catch (Exception exception)
                {
                    return JsonConvert.SerializeObject(new Response.Response() { error = exception.ToString() });
                }
            };
        }
    }
}
