/*
 * Sends loyalty purchases to the external service and rolls them back when an order is cancelled.
 * Submit saves the request, calls the service, then saves the response and marks the order
 * processed, so storage shows how far the exchange got. CancelPaymentBonuses uses that stored data
 * to either cancel the recorded purchase or void one rebuilt from the order. After a successful
 * reply it cancels each stored bonus payment, then marks the order cancelled and clears its
 * payments.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.LanleRa.Model;
using Resto.Front.Api.LanleRa.Storages;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.LanleRa.Extensions;

namespace Resto.Front.Api.LanleRa.Services
{
    internal class SubmitPurchaseService : ISubmitPurchaseService
    {
        private readonly IStorageService _storage;
        private readonly IGarvoliaService _garvolia;
        private readonly IPurchaseBuilder _purchaseBuilder;

        public SubmitPurchaseService(IStorageService storage, IGarvoliaService garvolia, IPurchaseBuilder purchaseBuilder)
        {
            _storage = storage;
            _garvolia = garvolia;
            _purchaseBuilder = purchaseBuilder;
        }

        /// <summary>
        /// The request is stored before the network call, so it remains in storage even if the call
        /// throws. Exceptions are not caught here.
        /// </summary>
        public SubmitPurchaseResponse Submit(Guid orderId, SubmitPurchaseRequest request)
        {
            PluginLog.StartMethod(PluginContext.Log);

            // сохраняем запрос к acquire
            _storage.SetRequest(orderId, request);

            // отправляем запрос → начисление/списание бонусов, сохраняем ответ
            SubmitPurchaseResponse response = _garvolia.Submit(request);

            // сохраняем ответ от acquire
            _storage.SetResponse(orderId, response);

            _storage.SetProcessed(orderId, true);

            PluginLog.FinishMethod(PluginContext.Log);

            return response;
        }

        public void CancelPaymentBonuses(IOrder order)
        {
            try
            {
                PluginContext.Log.InfoFormat("{0}", order?.Id);

                // выясняем данные по заказу
                GarvoliaData data = _storage.GetData(order.Id);

                PluginContext.Log.Info("Data, canceled: " + data?.canceled);

                // Nothing is undone when no data is stored or the order was already cancelled,
                // which makes repeated calls harmless.
                if (data == null || data.canceled == true)
                {
                    return;
                }

                try
                {
                    // A saved request means a purchase was submitted, so it is cancelled from the
                    // stored data. Otherwise the purchase rebuilt from the order is voided.
                    BaseResponse response = data.request != null ? _garvolia.CancelPurchase(data) : _garvolia.VoidPurchase(_purchaseBuilder.GetPurchase(order));

                    // A missing or non-ok reply leaves the order not marked as cancelled, so a
                    // later call tries again.
                    if (response?.status != "ok")
                    {
                        return;
                    }

                    if (data.payments != null && data.payments.Count > 0)
                    {
                        foreach (PaymentResponse paymentResponse in data.payments)
                        {
                            // снимаем с начисления списанные бонусы (если были)
                            SubmitPurchaseResponse submitpurchaseResponse = new SubmitPurchaseResponse
                            {
                                confirmation = paymentResponse.confirmation,
                                purchase = _purchaseBuilder.GetPurchase(order)
                            };

                            _garvolia.CancelPayment(submitpurchaseResponse);
                        }
                    }

                    // запоминаем что заказ отменился
                    _storage.SetCanceled(order.Id, true);
                    _storage.SetPayment(order.Id, new List<PaymentResponse>());
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());

                    // On failure the order is explicitly marked not cancelled, so the next call
                    // repeats the whole cancellation.
                    _storage.SetCanceled(order.Id, false);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
