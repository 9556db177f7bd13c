/*
 * Sends purchases to the Garvolia service and reverses them, keeping a per-order record in storage
 * that both methods share. Submit saves the request, posts it, then saves the response and marks
 * the order processed; CancelPaymentBonuses later reads that record to choose how to reverse the
 * purchase and its payments, and stores the result in the canceled flag.
 */
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.LanleRa.Extensions;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.LanleRa.Services
{
    [UsedImplicitly]
    sealed class SubmitPurchaseService : ISubmitPurchaseService
    {
        readonly IStorageService _storage;
        readonly IGarvoliaService _garvolia;
        readonly IPurchaseBuilder _purchaseBuilder;

        public SubmitPurchaseService(
            IStorageService storage,
            IGarvoliaService garvolia,
            IPurchaseBuilder purchaseBuilder)
        {
            _storage = storage;
            _garvolia = garvolia;
            _purchaseBuilder = purchaseBuilder;
        }

        public SubmitPurchaseResponse Submit(Guid orderId, SubmitPurchaseRequest request)
        {
            PluginLog.StartMethod(PluginContext.Log);

            // The request is saved before the call, so if Submit throws the order keeps its
            // request but has no response and is not marked processed.
            _storage.SetRequest(orderId, request);

            var response = _garvolia.Submit(request);

            _storage.SetResponse(orderId, response);
            _storage.SetProcessed(orderId, true);

            PluginLog.FinishMethod(PluginContext.Log);
            return response;
        }

        public void CancelPaymentBonuses(IOrder order)
        {
            try
            {
                // A null order throws at order.Id below and is only logged by the outer catch.
                PluginContext.Log.InfoFormat("{0}", order?.Id);
                var data = _storage.GetData(order.Id);
                PluginContext.Log.Info($"Data, canceled: {data?.canceled}");

                // Without a record nothing is known to reverse, and an order already canceled is
                // not reversed a second time.
                if (data == null || data.canceled == true)
                    return;

                try
                {
                    // With a stored request, the stored purchase is canceled; without one, a
                    // purchase rebuilt from the order is voided instead.
                    var response = data.request != null
                        ? _garvolia.CancelPurchase(data)
                        : _garvolia.VoidPurchase(_purchaseBuilder.GetPurchase(order, null));

                    // No response or a status other than "ok" leaves storage unchanged, so a later
                    // call can try again.
                    if (response == null || response.status != "ok")
                        return;

                    if (data.payments != null && data.payments.Count > 0)
                    {
                        foreach (var payment in data.payments)
                        {
                            _garvolia.CancelPayment(new SubmitPurchaseResponse()
                            {
                                confirmation = payment.confirmation,
                                purchase = _purchaseBuilder.GetPurchase(order, null)
                            });
                        }
                    }

                    _storage.SetCanceled(order.Id, true);
                    _storage.SetPayment(order.Id, new List<PaymentResponse>());
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    // On failure the record is flagged as not canceled so that another attempt is
                    // allowed.
                    _storage.SetCanceled(order.Id, false);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
