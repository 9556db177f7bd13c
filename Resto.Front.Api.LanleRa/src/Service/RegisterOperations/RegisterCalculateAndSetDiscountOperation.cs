/*
 * Builds a handler that reads an order id from JSON, runs SetDiscounts on that order and returns a
 * JSON Response. The Response's error field joins the collected discount messages. Any exception
 * is returned as error text rather than thrown.
 */
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Service;
using System;
using System.Linq;

namespace Resto.Front.Api.LanleRa.Service.RegisterOperations
{
    static class RegisterCalculateAndSetDiscountOperation
    {
        public static Func<(string json, string accessToken, int timeoutMs, Guid frontId), string> Invoke() =>
                a =>
                {
                    try
                    {
                        var request = JsonConvert.DeserializeObject<Request>(a.json);
                        var order = PluginContext.Operations.GetOrderById(request.order);
                        SetDiscounts.Invoke(order, PluginContext.Operations, out var errors, out var _);
                        string error = null;
                        if (errors.Count > 0)
                        {
                            // The Count check guards Aggregate, which throws on an empty sequence;
                            // two entries such as A→x and B→y become "A: x\nB: y".
                            error = errors.Select(x => x.Key + ": " + x.Value).Aggregate((x, y) => x + '\n' + y);
                        }

                        return JsonConvert.SerializeObject(new Response { error = error });
                    }
                    catch (Exception e)
                    {
                        return JsonConvert.SerializeObject(new Response { error = e.ToString() });
                    }
                };
    }
}
