/*
 * Polls local storage once a minute and pushes pending orders to Garvolia. Each tick first submits
 * every record returned by Storage.GetData(false), storing the response and marking it processed.
 * It then cancels every record from Storage.GetDataForCancel(false) that has a stored response.
 * Only after a successful cancellation does it void the record's payments and mark it canceled.
 * The static timer is single-shot, so Callback re-arms it at the end of every run.
 */
using System;
using System.Linq;
using System.Threading;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.Orders.Payments;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.LanleRa.Model;

namespace Resto.Front.Api.LanleRa.Service
{
    internal static class TimerCallBack
    {
        /// <summary>
        /// Assigned in Start and re-armed by Callback, so Start must run before the first tick.
        /// </summary>
        private static Timer timer = null;
        public static void Start()
        {
            // First run one minute after Start; each tick arms the next one a minute after it
            // ends, so ticks never overlap even when one takes longer.
            timer = new Timer(
                                    callback: new TimerCallback(Callback),
                                    state: null,
                                    dueTime: TimeSpan.FromMinutes(1),
                                    period: Timeout.InfiniteTimeSpan
                                 );

        }

        private static void Callback(object state)
        {
            try
            {
                foreach (var a in Storage.GetData(false))
                {
                    try
                    {
                        // If Submit throws, SetResponse and SetProcessed are skipped, so the
                        // record keeps its current state and the loop moves on to the next one.
                        SumbitPurchaseResponse response = Garvolia.Submit(a.request);
                        Storage.SetResponse(a.orderId, response);
                        Storage.SetProcessed(a.orderId, true);
                    }
                    catch (System.Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }

                }


                // CancelPurchase needs the stored purchase response, so records never submitted
                // successfully are skipped.
                foreach (var a in Storage.GetDataForCancel(false).Where(a => a.response != null))
                {
                    try
                    {
                        BaseResponse response = Garvolia.CancelPurchase(a.response);
                        // A null response or any other status leaves the record uncanceled.
                        if (response != null && response.status == "ok")//Успешно
                        {
                            //Аннулировали чек. Пытаемся аннулировать оплату
                            if (a.payments != null && a.payments.Count > 0)
                            {
                                foreach (PaymentResponse payment in a.payments)
                                {
                                    // An exception from any payment cancellation skips SetCanceled
                                    // and Save for this record.
                                    Garvolia.CancelPayment(new SumbitPurchaseResponse()
                                    {
                                        confirmation = payment.confirmation,
                                        purchase = a.response.purchase
                                    });
                                }
                            }
                            Storage.SetCanceled(a.orderId, true);
                            Storage.Save();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The outer catch ensures the re-arm below still runs; without it, polling would
                // stop.
                PluginContext.Log.Error(ex.ToString());
            }
            timer.Change(TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);
        }
    }
}
