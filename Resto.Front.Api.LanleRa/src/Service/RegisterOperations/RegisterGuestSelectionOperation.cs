/*
 * Builds the handler that marks one guest in an order's stored data as the main guest and saves
 * the data back. The guest is chosen by the request customer's phone number, with the first guest
 * as the fallback. The updated data is returned in the response.
 */
using Response;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.LanleRa.Storages;
using System;
using System.Linq;

namespace Resto.Front.Api.LanleRa.Service.RegisterOperations
{
    internal static class RegisterGuestSelectionOperation
    {
        public static Func<(string request, string clientId, int operationTimeout, Guid callerId), string> Invoke()
        {
            return (q) =>
            {
                try
                {
                    var request = JsonConvert.DeserializeObject<Model.Request>(q.request);
                    var data = Storage.GetData(request.order);
                    // All flags are cleared first, so exactly one guest is main after the
                    // assignment below.
                    foreach (var client in data.clients)
                    {
                        client.main = false;
                    }
                    // If no phone number matches, the first guest is used. With no guests, main is
                    // null and the next line throws; missing stored data already throws in the
                    // loop above. Both cases end as error responses.
                    var main = data.clients.FirstOrDefault(c => c.phoneNumber == request.customer.phoneNumber) ?? data.clients.FirstOrDefault();
                    main.main = true;
                    // The data is saved only after the flags change, so a failure on the line
                    // above leaves the store untouched.
                    Storage.AddOrUpdateData(data);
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
