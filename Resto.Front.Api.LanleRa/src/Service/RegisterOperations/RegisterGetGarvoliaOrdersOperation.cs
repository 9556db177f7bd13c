/*
 * Returns the ids of every order that has stored loyalty data, as the orders list of a JSON
 * Response. Any exception is returned as error text instead.
 */
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Service;
using Resto.Front.Api.LanleRa.Storages;
using System;
using System.Linq;

namespace Resto.Front.Api.LanleRa.Service.RegisterOperations
{
    static class RegisterGetGarvoliaOrdersOperation
    {
        public static Func<(string json, string accessToken, int timeoutMs, Guid frontId), string> Invoke() =>
                a =>
                {
                    try
                    {
                        var data = Storage.GetData();
                        return JsonConvert.SerializeObject(new Response { orders = data.Select(x => x.orderId).ToList() });
                    }
                    catch (Exception e)
                    {
                        return JsonConvert.SerializeObject(new Response { error = e.ToString() });
                    }
                };
    }
}
