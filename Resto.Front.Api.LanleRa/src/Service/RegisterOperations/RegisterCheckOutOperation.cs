/*
 * Handles checkout by deleting the stored data for the order named in the JSON request. It returns
 * an empty Response on success, or a Response whose error holds the exception text.
 */
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Service;
using Resto.Front.Api.LanleRa.Storages;
using System;

namespace Resto.Front.Api.LanleRa.Service.RegisterOperations
{
    static class RegisterCheckOutOperation
    {
        public static Func<(string json, string accessToken, int timeoutMs, Guid frontId), string> Invoke() =>
                a =>
                {
                    try
                    {
                        var request = JsonConvert.DeserializeObject<Request>(a.json);
                        // Once removed, the order no longer appears in the stored-orders listing.
                        Storage.RemoveData(request.order);
                        return JsonConvert.SerializeObject(new Response());
                    }
                    catch (Exception e)
                    {
                        return JsonConvert.SerializeObject(new Response { error = e.ToString() });
                    }
                };
    }
}
