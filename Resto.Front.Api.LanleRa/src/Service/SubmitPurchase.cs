/*
 * Saves the request for the order, sends it to Garvolia, saves the response and marks the order
 * processed, in that order, returning the response. If the send throws, the request stays stored
 * and the order is not marked processed.
 */
using System;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Storages;

namespace Resto.Front.Api.LanleRa.Service
{
    internal class SubmitPurchase
    {
        internal static SumbitPurchaseResponse Submit(Guid OrderId, SubmitPurchaseRequest request)
        {
            PluginLog.StartMethod();
            Storage.SetRequest(OrderId, request);
            var response = Garvolia.Submit(request);
            Storage.SetResponse(OrderId, response);
            Storage.SetProcessed(OrderId, true);
            PluginLog.FinishMethod();
            return response;
        }
    }
}
